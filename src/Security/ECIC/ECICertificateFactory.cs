using Security.Interfaces.Certificates;

namespace Security.ECIC
{
    /// <summary>
    /// Creates ECIC certificates: a new one to add chain entries to, or one read from its encoding.
    /// </summary>
    public class ECICertificateFactory
    {
        public ECICertificate CreateNew()
        {
            return new ECICertificate();
        }

        /// <exception cref="Exceptions.CertificateFormatException">the data is no ECIC certificate.</exception>
        public IECICertificateTemplate Load(byte[] encoded)
        {
            return ECICertificate.Parse(encoded);
        }
    }
}
