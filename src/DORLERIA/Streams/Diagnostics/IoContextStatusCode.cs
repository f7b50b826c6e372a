/*
 * IoContext statuses: Created is zero and the default, followed by Disposed and Completed.
 */
namespace DORLERIA.Streams.Diagnostics
{
    public enum IoContextStatusCode
    {
        Created,
        Disposed,
        Completed
    }
}
