/*
 * An empty sealed marker deriving from DAVContentFormat, identified only by its type.
 */
namespace Communication.Interfaces
{
    public sealed class DAVDownloadFormat : DAVContentFormat
    {
        
    }
}
