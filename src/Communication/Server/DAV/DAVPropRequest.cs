namespace Communication.Server.DAV
{
    /// <summary>
    /// The arguments a property request passes to the converter that answers it.
    /// </summary>
    public class DAVPropRequest
    {
    }
}
