namespace Security.Methods
{
    /// <summary>
    /// An abstract base class representing a certificate method.
    /// </summary>
    public abstract class CertificateMethod : SecurityMethod
	{
        /// <summary>
        /// A protected parameterless constructor for the CertificateMethod class.
        /// </summary>
        protected CertificateMethod() : base()
		{
		}
	}
}
