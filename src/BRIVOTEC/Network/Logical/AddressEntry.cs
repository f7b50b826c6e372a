/*
 * Holds a logical address as raw bytes and lets its network name and public key be filled in after
 * construction, either directly or from a certificate's subject. The string address is the bytes
 * in base32, while ToString shows only its first eight characters as a short label.
 */
using System;
using Common;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical
{
    [ObjectDebugCompact]
    class AddressEntry : NetworkAddress
    {
        public byte[] LNA { get; }

        private string _networkname;
        private CUBEPublicKeyInfo _publickey;

        public override string NetworkName => _networkname;
        public override CUBEPublicKeyInfo PublicKey => _publickey;

        public override string SAddress => LNA.ToBase32();
        public override byte[] BAddress => LNA;

        public AddressEntry(byte[] lna)
        {
            // A null address is rejected here because every address property and ToString read LNA
            // without checking it.
            LNA = lna ?? throw new ArgumentNullException(nameof(lna));
        }

        public override string ToString() => LNA.ToBase32().Substring(0, 8);

        /// <summary>
        /// Each call replaces both values, so the name and key always come from the same source.
        /// </summary>
        public void Assign(string networkname, CUBEPublicKeyInfo key)
        {
            _networkname = networkname;
            _publickey = key;
        }

        public void AddCertificate(Certificate certificate)
        {
            // Only the subject's name and key are kept, and a later certificate overwrites an
            // earlier one.
            Assign(certificate.Subject.NetworkName, certificate.Subject.PublicKey);
        }
    }
}
