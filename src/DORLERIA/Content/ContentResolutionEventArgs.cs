/*
 * Event data whose content source is fixed at construction, while the stream and repository stay
 * publicly settable.
 */
using System.IO;

namespace DORLERIA.Content;

public class ContentResolutionEventArgs
{
    public IStreamContent Source { get; private set; }
    public Stream S { get; set; }
    public object Repository { get; set; }

    public ContentResolutionEventArgs(IStreamContent content)
    {
        Source = content;
    }
}
