using Security.ECIC;
using Security.Interfaces.Certificates;
using Security.Methods;
using Security.X509;
using System;

namespace Security
{
    /// <summary>
    ///  Certificate factory.
    /// </summary>
    public static class CertificateFactory
    {
        /// <summary>
        /// Creates a one-entry chain naming the UPN with the key's raw data, then has the store
        /// accept it with that key.
        /// </summary>
        public static ICertificate CreateSelfSignedECICertificate(IServiceProvider store, Key key, String upn)
        {
            store = store ?? throw new ArgumentNullException();
            key = key ?? throw new ArgumentNullException();
            upn = upn ?? throw new ArgumentNullException();

            var certificate = new ECICertificateFactory().CreateNew();
            certificate.AddChainEntry(new ECIC.Elements.ImplicitCertificate { UPN = upn, Gamma = key.RawData });
            var cer = certificate.Accept(store, key);

            // ++++++++++++++++++++ NOTE ++++++++++++++++++++
            // We have to self-validate the pre-certificate just in the case it contains no self-entry in its certification chain and would break fingerprint calculations.
            cer.Validate(store);
            return cer;
        }
        /// <summary>
        /// With no explicit method, the format is guessed from the first byte; an empty array is
        /// treated as ECIC.
        /// </summary>
        public static ICertificate LoadCertificate(Byte[] encoded, Object certype = null)
        {
            if (encoded == null) throw new ArgumentNullException(nameof(encoded));

            if (certype == null)
            {
                // Reading a sequence is the leading opcode for ASN.1-BER.
                if (encoded.Length > 0 && encoded[0] == 0x30) certype = new DotNetX509CertificateMethod();
                else certype = new EcicP256Sha256CertificateMethod();
            }

            switch (certype)
            {
                // Matching is by method type, so any subclass of these method types is accepted as
                // well.
                case ECICertificateMethod _: return new ECICertificateFactory().Load(encoded);
                case X509CertificateMethod _: return new X509CertificateBuilder().Load(encoded);
                default: throw new NotSupportedException($"Certificate method [{certype}] is not supported.");
            }
        }
    }
}
