using System;

using Common;
using Security.ECAP;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;
using Security.Serialization;

namespace Security.Principals
{
    /// <summary>
    /// A principal standing for a certificate, with a key store behind it: it offers the certificate's
    /// services, its own (loading peer certificates, signing, the ECAP server role), and those of the
    /// key store.
    /// </summary>
    public class StandalonePrincipal : ISecurityPrincipal, IPrincipalCertificates, IPrincipalSigner, ISecurityProtocolServerFactory
    {
        private readonly IServiceProvider _sp;
        private readonly ICertificate _certificate;

        public StandalonePrincipal(IServiceProvider sp, ICertificate certificate)
        {
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
            _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public override string ToString() => GetType().Name + "(" + Name + ")";

        public string Name => _certificate.UPN;

        /// <summary>
        /// The identifier of the certified key (base 32).
        /// </summary>
        public string KeyID => (_certificate as IECICertificate)?.KeyID ?? _certificate.GetPublicKey().ID.ToBase32();

        /// <summary>
        /// A name is trusted where the key store trusts the certified key.
        /// </summary>
        public bool IsTrustedName => _sp.GetService(typeof(IKeyStoreTrust)) is IKeyStoreTrust trust && trust.IsTrusted(_certificate.GetPublicKey());

        public ICertificate Certificate => _certificate;

        public object GetService(Type serviceType)
        {
            if (serviceType == null)
            {
                return null;
            }
            if (serviceType.IsInstanceOfType(this))
            {
                return this;
            }
            return _certificate.GetService(serviceType) ?? _sp.GetService(serviceType);
        }

        /// <summary>
        /// A principal for a peer's certificate, validated with the key store.
        /// </summary>
        public ISecurityPrincipal LoadCertificate(byte[] data, object context)
        {
            var certificate = CertificateFactory.LoadCertificate(data);
            certificate.Validate(this);
            return new StandalonePrincipal(_sp, certificate);
        }

        /// <summary>
        /// DSA signature (r || s) of m with the certified key.
        /// </summary>
        public byte[] CalculateDSASignature(byte[] m)
        {
            var signer = this.GetService<IDSASigner>() ??
                throw new Exceptions.SecurityServiceUnavailableException($"E2033-02: principal [{this}] has no signer.");
            signer.DSASign(m, _certificate.GetPublicKey(), out var r, out var s);
            return r.Concat(s);
        }

        /// <summary>
        /// Checks a DSA signature (r || s) of m against the certified key.
        /// </summary>
        public bool VerifyDSASignature(byte[] m, byte[] signature)
        {
            var signer = this.GetService<IDSASigner>() ??
                throw new Exceptions.SecurityServiceUnavailableException($"E2033-03: principal [{this}] has no signer.");
            int half = signature.Length / 2;
            return signer.DSAVerify(m, _certificate.GetPublicKey(), signature.Extract(0, half), signature.Extract(half, half));
        }

        /// <summary>
        /// The ECAP server role, exchanging BER-encoded messages.
        /// </summary>
        public ISecurityProtocolTerminal CreateServer()
        {
            return new SerializationWrapper(new ECAProtocolServer(this), new ECAPMessageBERSerializer());
        }
    }
}
