/*
 * A scope object for nested element output. The constructor calls Begin on the writer and records
 * the result as the current element for this thread, and Dispose calls End and restores the
 * element that was current before. Containers must be disposed in the reverse order of their
 * creation, and calls to Dispose after the first do nothing.
 */
using System;
using System.Threading;

namespace Common.Html
{
    public class HtmlContainer : IDisposable
    {
        private static ThreadLocal<HtmlElement> _current = new ThreadLocal<HtmlElement>();
        private readonly IHtmlWriter _writer;
        private readonly HtmlElement _previous;
        private readonly HtmlElement _e;
        private bool _disposed;

        public HtmlContainer(IHtmlWriter writer, HtmlElement e)
        {
            _writer = writer;
            _e = e;
            _previous = _current.Value;
            _current.Value = writer.Begin(e);
        }

        public HtmlContainer CreateChild(HtmlElement e) => new HtmlContainer(_writer, e);

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _writer.End(_e);
                _current.Value = _previous;
            }
        }
    }
}
