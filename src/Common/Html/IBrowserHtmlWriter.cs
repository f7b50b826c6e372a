namespace Common.Html
{
    /// <summary>
    /// A writer producing HTML for a browser.
    /// </summary>
    public interface IBrowserHtmlWriter : IHtmlWriter, IHtmlWriterShape
    {
    }
}
