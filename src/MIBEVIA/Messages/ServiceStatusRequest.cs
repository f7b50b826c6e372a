using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// Asks a service for its status.
    /// </summary>
    public class ServiceStatusRequest : ServiceRequest
    {

    }
}
