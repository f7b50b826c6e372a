using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
{
    public class MeltRequest : ServiceRequest
    {
    }
}
