namespace DORLERIA.Security.Data
{
    /// <summary>
    /// A subscription service's answer: its disposition code and the content it returned.
    /// </summary>
    public class SubscriptionResult
    {
        public int Disposition;

        public byte[] Content;
    }
}
