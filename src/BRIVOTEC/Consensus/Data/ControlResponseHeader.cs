namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Error text and content type are mutually exclusive, and which one is set depends on the
    /// response status.
    /// </summary>
    public class ControlResponseHeader
    {
        /// <summary>
        /// If the Status is OK (200) this will be empty/null. Otherwise it will be set to an error message.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// If the Status is OK (200) this will reflect the type of the optional Parameters data.  Otherwise it will be null.
        /// </summary>
        public string ContentType;
    }
}
