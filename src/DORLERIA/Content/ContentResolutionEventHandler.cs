namespace DORLERIA.Content
{
    /// <summary>
    /// Lets a handler supply the stream of a content (sets <see cref="ContentResolutionEventArgs.S"/>)
    /// before the content is asked for it itself.
    /// </summary>
    public delegate void ContentResolutionEventHandler(object sender, ContentResolutionEventArgs e);
}
