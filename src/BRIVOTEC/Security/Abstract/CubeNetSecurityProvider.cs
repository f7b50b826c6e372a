using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Security.Data;
using Serialization.BER;

namespace BRIVOTEC.Security.Abstract
{
    /// <summary>
    /// The security provider of the network: RSA key pairs (public keys encoded as a BER sequence
    /// of modulus and exponent), certificates signed with RSA/SHA-256 over their subject and
    /// disposition, a link handshake that agrees a session key (the client sends a secret under
    /// the server's key), and AES-protected link streams keyed by that session key.
    /// </summary>
    public abstract class CubeNetSecurityProvider : ISecurityProvider
    {
        public const int KeySize = 2048;

        private readonly Dictionary<string, CUBEPublicKeyInfo> _containers = new Dictionary<string, CUBEPublicKeyInfo>();
        private readonly Lazy<CUBEPublicKeyInfo> _defaultkey;
        private object _givendefaultkey;

        protected CubeNetSecurityProvider()
        {
            _defaultkey = new Lazy<CUBEPublicKeyInfo>(() => new RSAPublicKeyInfo(CreateRSA()));
        }

        #region ISecurityProvider
        /// <summary>
        /// The provider's own key pair (used by the server side of the link handshake); a new one
        /// is made on first use unless one was given.
        /// </summary>
        public object DefaultKey
        {
            get => _givendefaultkey ?? _defaultkey.Value;
            set => _givendefaultkey = value;
        }

        public byte[] Encode(object argument, SecurityFormat format)
        {
            switch (format)
            {
                case SecurityFormat.Certificate:
                    var certificate = argument as Certificate ?? throw new ArgumentException("E4050-01: certificate required.");
                    using (var ms = new MemoryStream())
                    {
                        using (var writer = new MessageWriter(ms, true))
                        {
                            writer.WriteCertificate(certificate);
                        }
                        return ms.ToArray();
                    }
                case SecurityFormat.SubjectPublicKey:
                    return LoadPublicKey(argument).Encoded;
                default:
                    throw new NotSupportedException("E4050-02: security format [" + format + "] was not supported.");
            }
        }

        /// <summary>
        /// Certificates and keys load as such; a byte array loads as an encoded certificate when it
        /// reads as one, else as an encoded public key.
        /// </summary>
        public object Load(object argument, SecurityLoadParameters parameters = null)
        {
            switch (argument)
            {
                case Certificate certificate:
                    return LoadCertificate(certificate);
                case byte[] encoded:
                    try
                    {
                        return LoadCertificate(encoded);
                    }
                    catch (Exception x) when (x is EndOfStreamException || x is InvalidDataException || x is ArgumentException || x is CryptographicException)
                    {
                        return LoadPublicKey(encoded);
                    }
                case X509Certificate2 x509:
                    if (x509.HasPrivateKey && parameters?.Password == null) return new RSAPublicKeyInfo((RSA)x509.PrivateKey);
                    return LoadPublicKey(x509);
                default:
                    return LoadPublicKey(argument);
            }
        }

        public byte[] Encrypt(object key, byte[] content, SecurityEncryptParameters parameters = null)
            => GetRSA(key, false).Encrypt(content, RSAEncryptionPadding.OaepSHA1);

        public byte[] Decrypt(object key, byte[] content, SecurityEncryptParameters parameters = null)
            => GetRSA(key, true).Decrypt(content, RSAEncryptionPadding.OaepSHA1);

        public CUBEPublicKeyInfo LoadPublicKey(object argument)
        {
            switch (argument)
            {
                case RSAPublicKeyInfo rsainfo:
                    return rsainfo;
                case CUBEPublicKeyInfo pkinfo:
                    return RSAPublicKeyInfo.Decode(pkinfo.Encoded);
                case byte[] encoded:
                    return RSAPublicKeyInfo.Decode(encoded);
                case RSA rsa:
                    return new RSAPublicKeyInfo(rsa);
                case X509Certificate2 x509:
                    return new RSAPublicKeyInfo((RSA)x509.PublicKey.Key);
                case null:
                    throw new ArgumentNullException(nameof(argument), "E4050-03: public key required.");
                default:
                    throw new NotSupportedException("E4050-04: public key [" + argument.GetType().Name + "] was not supported.");
            }
        }

        /// <summary>
        /// A new key pair for the container name; the same name gives the same key pair within
        /// the provider.
        /// </summary>
        public CUBEPublicKeyInfo CreatePublicKey(string containername)
        {
            lock (_containers)
            {
                CUBEPublicKeyInfo result;
                if (containername == null || !_containers.TryGetValue(containername, out result))
                {
                    result = new RSAPublicKeyInfo(CreateRSA());
                    if (containername != null) _containers.Add(containername, result);
                }
                return result;
            }
        }

        /// <summary>
        /// The public keys of a loaded certificate are usable for validation.
        /// </summary>
        public Certificate LoadCertificate(object argument)
        {
            Certificate certificate;
            switch (argument)
            {
                case Certificate given:
                    certificate = given;
                    break;
                case byte[] encoded:
                    using (var ms = new MemoryStream(encoded, false))
                    using (var reader = new MessageReader(ms, false))
                    {
                        certificate = reader.ReadCertificate();
                    }
                    break;
                default:
                    throw new NotSupportedException("E4050-05: certificate [" + argument?.GetType().Name + "] was not supported.");
            }
            if (certificate.Subject?.PublicKey != null)
            {
                certificate.Subject.PublicKey = LoadPublicKey(certificate.Subject.PublicKey);
            }
            foreach (var signature in certificate.Signatures ?? new Signature[0])
            {
                if (signature.PublicKey != null) signature.PublicKey = LoadPublicKey(signature.PublicKey);
            }
            return certificate;
        }

        public Subject CreateSubject(string name, object publickey) => new Subject(name, LoadPublicKey(publickey));

        /// <summary>
        /// Signs the subject with the signer's private key; the signature names the signer's public
        /// key only when it is not the subject's own (self-signed).
        /// </summary>
        public Certificate CreateCertificate(object signerkey, Subject subject, CertificateDisposition disposition = CertificateDisposition.Active)
        {
            var signer = LoadPublicKey(signerkey);
            var signature = new Signature();
            signature.TimeCreated = UniqueTimeSource.GetUniqueTime();
            signature.PublicKey = signer.Encoded.SequenceEqual(subject.PublicKey.Encoded) ? null : signer;
            signature.Verifier = GetRSA(signer, true).SignData(GetTBS(subject, disposition, signature.TimeCreated), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new Certificate { Disposition = disposition, Subject = subject, Signatures = new[] { signature } };
        }

        public CertificateValidationResult ValidateCertificate(Certificate certificate)
        {
            if (certificate?.Subject == null) return CertificateValidationResult.SubjectMissing;
            if (certificate.Subject.PublicKey == null) return CertificateValidationResult.PublicKeyMissing;
            if (String.IsNullOrEmpty(certificate.Subject.NetworkName)) return CertificateValidationResult.NetworkNameMissing;
            if (certificate.Signatures == null || certificate.Signatures.Length == 0) return CertificateValidationResult.NoSignatures;
            foreach (var signature in certificate.Signatures)
            {
                var rsa = GetRSA(signature.PublicKey ?? certificate.Subject.PublicKey, false);
                var tbs = GetTBS(certificate.Subject, certificate.Disposition, signature.TimeCreated);
                if (signature.Verifier == null || !rsa.VerifyData(tbs, signature.Verifier, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return CertificateValidationResult.InvalidSignature;
                }
            }
            return CertificateValidationResult.SignaturesValidated;
        }

        public IAuthenticationContext CreateAuthenticationContext(bool client) => new LinkAuthenticationContext(this, client);

        public ProtectedStream CreateProtectedStream(IAuthenticationContext ac, bool inbound)
        {
            if (ac == null || !ac.IsAuthenticated) throw new InvalidOperationException("E4050-06: authenticated context required.");
            return new AesProtectedStream(ac.DeriveSessionKey());
        }

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        public virtual void Dispose()
        {
        }
        #endregion

        #region Support
        /// <summary>
        /// A new key pair that Mono can attach to a certificate. Mono hands a key to its native
        /// certificate as DER with D and the CRT values padded to full length, and a value left
        /// with a needless leading zero byte is refused there: CopyWithPrivateKey then drops the
        /// key without a word (as in the X.509 builder, W2395-08), and the node's authentication
        /// certificate signs with its public key alone ("Incomplete private key - missing CRT.").
        /// Such a key is replaced by a new one here, where it is made.
        /// </summary>
        private static RSA CreateRSA()
        {
            for (var rsa = RSA.Create(KeySize); ; rsa = RSA.Create(KeySize))
            {
                var p = rsa.ExportParameters(true);
                if (!new[] { p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }.Any(v => 1 < v.Length && v[0] == 0 && v[1] < 0x80)) return rsa;
                Log.CreateWarning().WithHeader("W4050-13: the runtime would not attach the new key to a certificate; a new key is made.").Submit();
                rsa.Dispose();
            }
        }

        private RSA GetRSA(object key, bool privatekey)
        {
            RSA rsa = key as RSA ?? LoadPublicKey(key is null ? DefaultKey : key).KeyObject as RSA;
            if (rsa == null || (privatekey && !(LoadPublicKey(key ?? DefaultKey).HasPrivateKey)))
            {
                throw new CryptographicException("E4050-07: " + (privatekey ? "private" : "public") + " key required.");
            }
            return rsa;
        }

        /// <summary>
        /// The signed content: disposition, network name, subject key, signing time.
        /// </summary>
        private static byte[] GetTBS(Subject subject, CertificateDisposition disposition, DateTime timecreated)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new MessageWriter(ms, true))
                {
                    writer.Write((byte)disposition);
                    writer.Write(subject.NetworkName ?? String.Empty);
                    writer.WriteBuffer(subject.PublicKey.Encoded);
                    writer.WriteTimestamp(timecreated);
                }
                return ms.ToArray();
            }
        }
        #endregion

        #region RSAPublicKeyInfo
        /// <summary>
        /// An RSA key; Encoded is SEQUENCE { modulus INTEGER, exponent INTEGER }. Its identifier is
        /// the one of its X.509 certificates (the SHA-1 of the SubjectPublicKeyInfo), which access
        /// tickets name their signers by.
        /// </summary>
        private class RSAPublicKeyInfo : CUBEPublicKeyInfo
        {
            private readonly RSA _rsa;
            private readonly Lazy<byte[]> _encoded;

            public RSAPublicKeyInfo(RSA rsa)
            {
                _rsa = rsa ?? throw new ArgumentNullException(nameof(rsa));
                _encoded = new Lazy<byte[]>(() =>
                {
                    var p = _rsa.ExportParameters(false);
                    return BERNode.CreateSequence(
                        BERNode.CreateUnsignedInteger(p.Modulus),
                        BERNode.CreateUnsignedInteger(p.Exponent)).GetOuterBytes();
                });
            }

            public override byte[] Encoded => _encoded.Value;
            public override string KeyIdentifier => global::Security.X509.PublicKeyInfo.CreateFromAlgorithm(_rsa).KeyID.ToBase32();
            public override AsymmetricAlgorithm KeyObject => _rsa;
            public override bool HasPrivateKey
            {
                get
                {
                    try { _rsa.ExportParameters(true); return true; }
                    catch (CryptographicException) { return false; }
                }
            }

            public static RSAPublicKeyInfo Decode(byte[] encoded)
            {
                var node = BERNode.Parse(encoded);
                if (node.Nodes.Count != 2) throw new InvalidDataException("E4050-08: public key encoding was not valid.");
                var rsa = RSA.Create();
                rsa.ImportParameters(new RSAParameters { Modulus = node.Nodes[0].GetUnsignedInteger(), Exponent = node.Nodes[1].GetUnsignedInteger() });
                return new RSAPublicKeyInfo(rsa);
            }

            public override string ToString() => "RSA(" + KeyIdentifier.Substring(0, 7) + ")";
        }
        #endregion

        #region LinkAuthenticationContext
        /// <summary>
        /// The link handshake. Client: nonce. Server: nonce and its public key. Client: a random
        /// secret encrypted under that key; both sides then hold the same session secret, the
        /// SHA-256 of the secret and both nonces.
        /// </summary>
        private class LinkAuthenticationContext : IAuthenticationContext
        {
            private const byte ClientHello = 0x01, ServerHello = 0x02, ClientSecret = 0x03;
            private readonly CubeNetSecurityProvider _provider;
            private readonly bool _client;
            private byte[] _clientnonce, _servernonce, _master;
            private int _step;

            public LinkAuthenticationContext(CubeNetSecurityProvider provider, bool client)
            {
                _provider = provider;
                _client = client;
            }

            public bool IsAuthenticated => _master != null;

            public Exception Error { get; private set; }

            public byte[] Transact(byte[] message)
            {
                try
                {
                    return _client ? ClientTransact(message) : ServerTransact(message);
                }
                catch (Exception x)
                {
                    Error = x;
                    throw;
                }
            }

            public byte[] DeriveSessionKey(byte[] tweak = null)
            {
                if (_master == null) throw new InvalidOperationException("E4050-09: link was not authenticated.");
                return _master.Concat(tweak ?? new byte[0]).ToArray().ToSHA256();
            }

            public override string ToString() => GetType().Name + "(" + (_client ? "client" : "server") + "," + _step + ")";

            private byte[] ClientTransact(byte[] message)
            {
                switch (_step++)
                {
                    case 0:
                        _clientnonce = Random(32);
                        return new[] { ClientHello }.Concat(_clientnonce).ToArray();
                    case 1:
                        Expect(message, ServerHello, 33);
                        _servernonce = message.Skip(1).Take(32).ToArray();
                        var serverkey = _provider.LoadPublicKey(message.Skip(33).ToArray());
                        var secret = Random(32);
                        var encrypted = _provider.Encrypt(serverkey, secret);
                        _master = Derive(secret);
                        return new[] { ClientSecret }.Concat(encrypted).ToArray();
                    default:
                        throw new InvalidOperationException("E4050-10: link handshake was already completed.");
                }
            }

            private byte[] ServerTransact(byte[] message)
            {
                switch (_step++)
                {
                    case 0:
                        Expect(message, ClientHello, 33);
                        _clientnonce = message.Skip(1).Take(32).ToArray();
                        _servernonce = Random(32);
                        var key = _provider.LoadPublicKey(_provider.DefaultKey).Encoded;
                        return new[] { ServerHello }.Concat(_servernonce).Concat(key).ToArray();
                    case 1:
                        Expect(message, ClientSecret, 2);
                        var secret = _provider.Decrypt(_provider.DefaultKey, message.Skip(1).ToArray());
                        _master = Derive(secret);
                        return null;
                    default:
                        throw new InvalidOperationException("E4050-10: link handshake was already completed.");
                }
            }

            private byte[] Derive(byte[] secret) => secret.Concat(_clientnonce).Concat(_servernonce).ToArray().ToSHA256();

            private static void Expect(byte[] message, byte kind, int minimum)
            {
                if (message == null || message.Length < minimum || message[0] != kind)
                {
                    throw new CryptographicException("E4050-11: link handshake message was not valid.");
                }
            }

            private static byte[] Random(int length)
            {
                var result = new byte[length];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(result);
                return result;
            }
        }
        #endregion

        #region AesProtectedStream
        /// <summary>
        /// AES-256 in CBC mode under the session key, a random IV for each block.
        /// </summary>
        private class AesProtectedStream : ProtectedStream
        {
            private readonly byte[] _key;

            public AesProtectedStream(byte[] key)
            {
                _key = key;
            }

            protected override SymmetricAlgorithm CreateProtectionAlgorithm()
            {
                var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = _key;
                return aes;
            }

            protected override byte[] CreateNextIV()
            {
                var iv = new byte[BlockByteSize];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
                return iv;
            }

            protected override byte[] ValidateIV(byte[] argument)
            {
                if (argument == null || argument.Length != BlockByteSize) throw new CryptographicException("E4050-12: protected block IV was not valid.");
                return argument;
            }
        }
        #endregion
    }
}
