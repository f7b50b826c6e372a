using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// A service's failure; the message is the error's summary.
    /// </summary>
    public class ErrorIndication : ServiceResponse
    {
        public string ErrorMessage;
    }
}
