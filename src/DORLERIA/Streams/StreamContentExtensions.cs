namespace DORLERIA.Streams
{
    public static class StreamContentExtensions
    {
        /// <summary>Selects the repository the content is read from; returns the same content.</summary>
        public static IStreamContent WithRepository(this IStreamContent content, object repository)
        {
            content.SetSelectedRepository(repository);
            return content;
        }
    }
}
