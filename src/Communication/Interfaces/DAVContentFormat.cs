namespace Communication.Interfaces
{
    /// <summary>
    /// An abstract class representing a content format. Content can be be written
    /// in different formats (e.g. basic ASCII, HTML, XML, binary etc.).
    /// </summary>
    public abstract class DAVContentFormat
    {
        protected DAVContentFormat() {}
    }
}
