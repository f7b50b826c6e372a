/*
 * A condition element wrapping a CodedURL; debug output indents by depth and wraps the URL in
 * angle brackets, so depth 2 and key k give "  <k>".
 */
using System;

namespace Communication.Server.DAV.Conditions.Elements
{
    public class StateToken : SimpleConditionListElement
    {
        public CodedURL Value { get; private set; }

        public StateToken(CodedURL curl)
        {
            Value = curl;
        }

        internal StateToken(String key) {
            Value = new CodedURL(key);
        }

        public override string ToDebugString(int depth = 0)
        {
            return (new String(' ', depth)) + "<" + Value?.ToString() + ">";
        }
    }
}
