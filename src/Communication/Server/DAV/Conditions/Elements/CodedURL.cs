/*
 * A mutable text holder for a coded URL built up from parser tokens. Extend and Prepend change the
 * text in place and return the same instance, so calls can be chained.
 */
using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Elements
{
    public class CodedURL
    {
        private string _text;

        public string Key {
            get { return _text; }
        }

        internal CodedURL(Token token)
        {
            _text = token.Value;
        }

        internal CodedURL(string key)
        {
            _text = key;
        }

        public override string ToString()
        {
            return _text;
        }

        /// <summary>
        /// With text "a" and token "b", Extend gives "ab" while Prepend would give "ba".
        /// </summary>
        internal CodedURL Extend(Token token)
        {
            _text += token.Value;
            return this;
        }

        internal CodedURL Prepend(Token token)
        {
            _text = token.Value + _text;
            return this;
        }
    }
}
