/*
 * The handler signature for download request events, which carry DownloadRequestEventArgs.
 */
namespace DORLERIA.Streams.IO
{
    public delegate void DownloadRequestEventHandler(object sender, DownloadRequestEventArgs args);
}
