using System.Text;
using SOLDATRA.Language;

namespace SOLDATRA.Parser
{
	/// <summary>
	/// Writes reparseable SQL text into a string; each indentation level is two spaces, put at the
	/// start of a line when its first text is appended.
	/// </summary>
	public class RewriteContext : IRewriteContext
	{
		private readonly StringBuilder _text = new StringBuilder();
		private int _indent;
		private bool _linestart = true;

		public void Append(string text)
		{
			if (string.IsNullOrEmpty(text)) return;
			if (_linestart)
			{
				_text.Append(' ', 2 * _indent);
				_linestart = false;
			}
			_text.Append(text);
		}

		public void AppendLine()
		{
			_text.AppendLine();
			_linestart = true;
		}

		public void Indent()
		{
			_indent++;
		}

		public void Unindent()
		{
			if (0 < _indent) _indent--;
		}

		public override string ToString() => _text.ToString();
	}
}
