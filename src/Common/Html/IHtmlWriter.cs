namespace Common.Html
{
    /// <summary>
    /// Writes a tree of HTML elements: every Begin is matched by an End of the same element.
    /// </summary>
    public interface IHtmlWriter
    {
        /// <summary>
        /// Opens the element and returns it as the current element.
        /// </summary>
        HtmlElement Begin(HtmlElement element);

        /// <summary>
        /// Closes the element, and any element opened inside it that is still open.
        /// </summary>
        void End(HtmlElement element);

        /// <summary>
        /// Writes text, escaped as the output requires.
        /// </summary>
        void WriteText(string text);

        /// <summary>
        /// Writes markup as it is.
        /// </summary>
        void WriteRaw(string text);

        void Flush();
    }
}
