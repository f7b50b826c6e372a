using System;
using System.Collections.Generic;

namespace Common.Html
{
    /// <summary>
    /// Keeps the stack of open elements and the current shape; derived writers emit the output.
    /// </summary>
    public abstract class HtmlWriterBase : IHtmlWriter, IHtmlWriterShape
    {
        private readonly Stack<HtmlElement> _open = new Stack<HtmlElement>();

        public HtmlShape Shape { get; private set; }

        /// <summary>
        /// The innermost open element, or null.
        /// </summary>
        public HtmlElement Current => _open.Count > 0 ? _open.Peek() : null;

        public HtmlElement Begin(HtmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            EmitBeginElement(element);
            _open.Push(element);
            return element;
        }

        /// <summary>
        /// Elements opened inside this one and still open are closed first. The output is flushed
        /// whenever the outermost element closes.
        /// </summary>
        public void End(HtmlElement element)
        {
            if (!_open.Contains(element))
                throw new InvalidOperationException($"E2331-02: HTML element [{element?.TagName}] was not open.");

            HtmlElement closed;
            do
            {
                closed = _open.Pop();
                if (EmitEndElement(closed))
                    EmitFlush();
            }
            while (closed != element);
        }

        public void WriteText(string text) => EmitText(text);

        public void WriteRaw(string text) => EmitRaw(text);

        public void Flush() => EmitFlush();

        public HtmlShape SetShape(HtmlShape shape)
        {
            var previous = Shape;
            Shape = shape;
            return previous;
        }

        protected abstract void EmitBeginElement(HtmlElement element);

        /// <summary>
        /// Returns true when the element closed the outermost level.
        /// </summary>
        protected abstract bool EmitEndElement(HtmlElement element);

        protected abstract void EmitFlush();

        protected abstract void EmitText(string text);

        protected abstract void EmitRaw(string text);
    }
}
