namespace Common.Html
{
    /// <summary>
    /// A writer that renders according to a current shape.
    /// </summary>
    public interface IHtmlWriterShape
    {
        /// <summary>
        /// Sets the shape and returns the one it replaces, so a scope can put it back.
        /// </summary>
        HtmlShape SetShape(HtmlShape shape);
    }
}
