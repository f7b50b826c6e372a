/*
 * A sealed, memberless content-format marker, identified only by its type.
 */
namespace Communication.Interfaces
{
    public sealed class DAVMetadataFormat : DAVContentFormat
    {
        
    }
}
