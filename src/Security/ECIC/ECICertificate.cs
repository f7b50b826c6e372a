using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Security.ECIC.Elements;
using Security.Exceptions;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Serialization.BER;

namespace Security.ECIC
{
    /// <summary>
    /// An ECIC (implicit) certificate: a chain of entries from the root, whose public key is its gamma,
    /// to the certified entry; the key of each further entry is reconstructed from the key before it, its
    /// gamma and its encoding. An accepted certificate carries the signature of the certified key over
    /// the chain.
    /// </summary>
    /// <remarks>
    /// Certificate ::= [APPLICATION 1] { entries SEQUENCE OF Entry, signature [1] OCTET STRING OPTIONAL }
    /// </remarks>
    public class ECICertificate : IECICertificateTemplate, ICertificateKey, ICertificateValidation
    {
        internal static readonly Tag CertificateTag = new Tag(TagClass.APPLICATION, true, 1);
        private static readonly Tag SignatureTag = new Tag(TagClass.CONTEXT, false, 1);

        private readonly List<ImplicitCertificate> _entries;
        private byte[] _signature;
        private Key[] _keys;

        public ECICertificateDisposition Disposition { get; private set; }

        object IECICertificateTemplate.Disposition => Disposition;

        internal ECICertificate()
        {
            _entries = new List<ImplicitCertificate>();
        }

        private ECICertificate(IEnumerable<ImplicitCertificate> entries, Key[] keys)
        {
            _entries = entries.ToList();
            _keys = keys;
            Disposition = keys == null ? ECICertificateDisposition.Unvalidated : ECICertificateDisposition.Validated;
        }

        public override string ToString() => GetType().Name + "(" + UPN + ")";

        /// <exception cref="InvalidOperationException">the certificate was accepted already.</exception>
        public void AddChainEntry(ImplicitCertificate entry)
        {
            if (_signature != null)
            {
                throw new InvalidOperationException("E2392-14: an accepted ECIC certificate takes no further chain entry.");
            }
            _entries.Add(entry ?? throw new ArgumentNullException(nameof(entry)));
            _keys = null;
            Disposition = ECICertificateDisposition.Unvalidated;
        }

        #region IECICertificate

        public string UPN => _entries.LastOrDefault()?.UPN;

        /// <summary>
        /// The identifier of the certified key (base 32), once the certificate was validated.
        /// </summary>
        public string KeyID => _keys?.Last().ID.ToBase32();

        public int ChainLength => _entries.Count;

        /// <summary>
        /// The certificates of the chain, root first: entry i stands as the certificate of entries 0 to i.
        /// </summary>
        public IList<IECICertificate> Chain => Enumerable.Range(1, _entries.Count)
            .Select(i => (IECICertificate)new ECICertificate(_entries.Take(i), _keys?.Take(i).ToArray()))
            .ToList();

        public IEnumerable<object> Constraints => _entries.LastOrDefault()?.Constraints ?? Enumerable.Empty<object>();

        /// <exception cref="InvalidOperationException">the certificate was not validated.</exception>
        public Key[] GetChainKeys() => _keys ?? throw new InvalidOperationException($"E2392-15: certificate [{this}] was not validated.");

        public Key GetKey() => GetChainKeys().Last();

        public object GetService(Type serviceType) => serviceType != null && serviceType.IsInstanceOfType(this) ? this : null;

        #endregion

        #region encoding

        private BERNode EntriesNode()
        {
            return BERNode.CreateSequence(_entries.Select(e => e.ToNode()).ToArray());
        }

        /// <summary>
        /// The chain as the certified key signs it.
        /// </summary>
        private byte[] Content => EntriesNode().GetOuterBytes();

        public byte[] GetBytes()
        {
            var node = new BERNode(CertificateTag);
            node.Nodes.Add(EntriesNode());
            if (_signature != null)
            {
                node.Nodes.Add(BERNode.CreateOctetString(_signature, SignatureTag));
            }
            return node.GetOuterBytes();
        }

        /// <exception cref="CertificateFormatException">the data is no ECIC certificate.</exception>
        internal static ECICertificate Parse(byte[] encoded)
        {
            BERNode node;
            try
            {
                node = BERNode.Parse(encoded);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException))
            {
                throw new CertificateFormatException($"E2392-16: ECIC certificate could not be parsed: {ex.Message}");
            }
            if ((node.Tag != CertificateTag) || (node.Nodes.Count < 1) || (node.Nodes.Count > 2) ||
                (node.Nodes[0].Tag != UniversalTags.SEQUENCE) || (node.Nodes[0].Nodes.Count == 0))
            {
                throw new CertificateFormatException("E2392-17: ECIC certificate malformed.");
            }
            var certificate = new ECICertificate();
            certificate._entries.AddRange(node.Nodes[0].Nodes.Select(ImplicitCertificate.FromNode));
            if (node.Nodes.Count == 2)
            {
                if (node.Nodes[1].Tag != SignatureTag)
                {
                    throw new CertificateFormatException("E2392-18: ECIC certificate has an unknown element.");
                }
                certificate._signature = node.Nodes[1].Value;
            }
            return certificate;
        }

        #endregion

        #region IECICertificateTemplate

        /// <summary>
        /// Computes the key of each chain entry, and checks the acceptance signature where there is one.
        /// </summary>
        /// <exception cref="SecurityServiceUnavailableException">the provider offers no ECIC key store.</exception>
        /// <exception cref="SecurityValidationException">the signature does not verify.</exception>
        public Key[] Validate(IServiceProvider sp)
        {
            var ecic = GetService<IECIC>(sp);
            var load = GetService<IKeyStoreLoad>(sp);
            if (_entries.Count == 0)
            {
                throw new CertificateFormatException("E2392-19: ECIC certificate has no chain entry.");
            }

            var keys = new Key[_entries.Count];
            keys[0] = load.LoadKey(_entries[0].Gamma);
            for (int i = 1; i < keys.Length; i++)
            {
                keys[i] = ecic.LoadCertificate(keys[i - 1], _entries[i].Gamma, _entries[i].GetToBeSigned());
            }

            if (_signature != null)
            {
                bool valid;
                try
                {
                    valid = ecic.VerifySignature(Content, keys.Last(), _signature);
                }
                catch (SecuritySignatureException)
                {
                    valid = false;
                }
                if (!valid)
                {
                    _keys = null;
                    Disposition = ECICertificateDisposition.Unvalidated;
                    throw new SecurityValidationException($"E2392-20: certificate [{this}] signature is not valid.");
                }
            }

            _keys = keys;
            Disposition = _signature != null ? ECICertificateDisposition.Accepted : ECICertificateDisposition.Validated;
            return keys;
        }

        /// <summary>
        /// Takes the private key of the last entry, issued to the requester key alpha with the issuer's
        /// value s.
        /// </summary>
        public Key ReceiveCertificate(IServiceProvider keystore, Key alpha, byte[] s)
        {
            return GetService<IECIC>(keystore).ReceiveCertificate(_entries.Last().GetToBeSigned(), alpha, s);
        }

        /// <summary>
        /// Signs the chain with the certified private key.
        /// </summary>
        public ECICertificate Accept(IServiceProvider keystore, Key privatekey)
        {
            if (privatekey == null)
            {
                throw new ArgumentNullException(nameof(privatekey));
            }
            _signature = GetService<IECIC>(keystore).AcceptCertificate(Content, privatekey);
            return this;
        }

        void IECICertificateTemplate.Accept(IServiceProvider keystore, Key privatekey) => Accept(keystore, privatekey);

        #endregion

        private static T GetService<T>(IServiceProvider sp) where T : class
        {
            if (sp == null)
            {
                throw new ArgumentNullException(nameof(sp));
            }
            return sp.GetService(typeof(T)) as T ??
                throw new SecurityServiceUnavailableException($"E2392-21: service provider [{sp}] does not support [{typeof(T).Name}].");
        }
    }
}
