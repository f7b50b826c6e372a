using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
{
    public class MintRequest : ServiceRequest
    {
    }
}
