/*
 * Collects text with HTML tags replaced by spaces and runs of whitespace collapsed to one space.
 * For example, "&lt;b&gt;Hi&lt;/b&gt;\n there" becomes " Hi there". Chunks are appended without a
 * separator. GetSummary returns null until something non-empty has been appended.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Presentation.PHTML
{
    public class SummaryBuilder
    {
        public SummaryBuilder WithContent(string text)
        {
            text = Regex.Replace(text, @"<[^>]+>", m => " ");
            text = Regex.Replace(text, @"\s+", m => " ");
            _buffer.Append(text);
            return this;
        }
        public string GetSummary()
        {
            return 0 < _buffer.Length ? _buffer.ToString() : null;
        }
        private StringBuilder _buffer = new StringBuilder();
    }
}
