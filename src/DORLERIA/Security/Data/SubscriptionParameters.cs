namespace DORLERIA.Security.Data
{
    /// <summary>
    /// A manifest sent to a repository's subscription service: what to do with it and its content.
    /// </summary>
    public class SubscriptionParameters
    {
        /// <summary>
        /// The request, e.g. "register".
        /// </summary>
        public string Action;

        public string ContentType;

        public byte[] Content;
    }
}
