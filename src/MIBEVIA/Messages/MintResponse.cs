using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
{
    public class MintResponse : ServiceResponse
    {
    }
}
