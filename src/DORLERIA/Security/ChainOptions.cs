using System.Linq;


namespace DORLERIA.Security
{
    /// <summary>
    /// Options to use during X.509 certificate chain validation.  When the flags are true, the item is excluded from the build operation.
    /// </summary>
    public class ChainOptions
    {
        /// <summary>
        /// Ignore the local certificate store of trusted CA certificates that are protected by the OS 
        /// during chain verification and instead rely on the provider as the only source of CA certificates.
        /// </summary>
        public bool IgnoreCertStore = false;
    }
}
