namespace DORLERIA.Publications.Data
{
    #region ServiceDescriptor

    /// <summary>
    /// Names a kind of service and the location that serves it.
    /// </summary>
    public class ServiceDescriptor
    {
        public string ServiceKind;

        /// <summary>
        /// From an http service descriptor this uri would indicate which http server is to be used to process requests
        /// </summary>
        public string Location;
    }

    #endregion
}
