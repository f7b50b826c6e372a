using System.Text;

namespace Common.Tokenization
{
    /// <summary>
    /// Builds indented text: lines begin with two spaces for each indent level.
    /// </summary>
    public class TokenWriter
    {
        private const string IndentText = "  ";

        private readonly StringBuilder _buffer = new StringBuilder();
        private int _level;
        private bool _linestart = true;

        public string Text => _buffer.ToString();

        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (_linestart)
            {
                for (int i = 0; i < _level; ++i)
                {
                    _buffer.Append(IndentText);
                }
                _linestart = false;
            }
            _buffer.Append(text);
        }

        public void WriteSpace() => Write(" ");

        public void WriteLine()
        {
            _buffer.AppendLine();
            _linestart = true;
        }

        public void Indent() => ++_level;

        /// <summary>
        /// One level less; at level 0 nothing changes.
        /// </summary>
        public void UnIndent()
        {
            if (0 < _level)
            {
                --_level;
            }
        }

        public override string ToString() => Text;
    }
}
