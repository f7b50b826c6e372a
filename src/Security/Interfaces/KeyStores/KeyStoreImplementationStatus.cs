namespace Security.Interfaces.KeyStores
{
    public class KeyStoreImplementationStatus
    {
        /// <summary>
        /// Typed as object and null until assigned.
        /// </summary>
        public object DriverVersion;
    }
}
