using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Network.Logical
{
    /// <summary>
    /// Computes network addresses and keeps one instance per address, so addresses compare by
    /// reference. An address (LNA) is the 32 bytes of the SHA-256 of the network name and
    /// the encoded public key (as a consensus key it gives the 256 routing bits of a node); its
    /// saved form is those bytes.
    /// </summary>
    internal class AddressManager : IAddressManager
    {
        public const int AddressByteLength = 32;

        private readonly Dictionary<string, AddressEntry> _entries = new Dictionary<string, AddressEntry>();

        public ISecurityProvider Security { get; }

        public AddressManager(ISecurityProvider security)
        {
            Security = security ?? throw new ArgumentNullException(nameof(security));
        }

        public IEnumerable<NetworkAddress> Addresses
        {
            get { lock (_entries) { return _entries.Values.ToList(); } }
        }

        /// <summary>
        /// Without a key a new key pair is made for the address.
        /// </summary>
        public NetworkAddress Compute(string networkname, object key = null)
        {
            if (networkname == null) throw new ArgumentNullException(nameof(networkname));
            CUBEPublicKeyInfo pkinfo = key == null ? Security.CreatePublicKey(null) : Security.LoadPublicKey(key);
            byte[] lna = Encoding.UTF8.GetBytes(networkname).Concat(new byte[1]).Concat(pkinfo.Encoded).ToArray().ToSHA256().Take(AddressByteLength).ToArray();
            var entry = Intern(lna);
            lock (entry)
            {
                // A key with its private part replaces one without.
                if (entry.PublicKey == null || (!entry.PublicKey.HasPrivateKey && pkinfo.HasPrivateKey))
                {
                    entry.Assign(networkname, pkinfo);
                }
            }
            return entry;
        }

        /// <summary>
        /// The saved form (address bytes, or their Base32 text) gives back the same address.
        /// </summary>
        public NetworkAddress Load(object sform)
        {
            switch (sform)
            {
                case NetworkAddress address:
                    return Intern(address.BAddress);
                case byte[] lna:
                    return Intern(lna);
                case string text:
                    lock (_entries)
                    {
                        var found = _entries.Values.FirstOrDefault(e => e.SAddress == text);
                        if (found != null) return found;
                    }
                    throw new ArgumentException("E4049-21: network address [" + text + "] was not known.");
                default:
                    throw new NotSupportedException("E4049-22: network address form [" + sform?.GetType().Name + "] was not supported.");
            }
        }

        /// <summary>
        /// Registers the subject of a certificate (or a subject) as the owner of its address.
        /// </summary>
        public NetworkAddress Register(object argument)
        {
            switch (argument)
            {
                case Certificate certificate:
                    var address = (AddressEntry)Compute(certificate.Subject.NetworkName, certificate.Subject.PublicKey);
                    return address;
                case Subject subject:
                    return Compute(subject.NetworkName, subject.PublicKey);
                case NetworkAddress given:
                    return Load(given);
                default:
                    throw new NotSupportedException("E4049-23: registration of [" + argument?.GetType().Name + "] was not supported.");
            }
        }

        public object Save(NetworkAddress address) => address.BAddress.CloneBuffer();

        public object GetService(Type serviceType)
        {
            if (serviceType.IsInstanceOfType(this)) return this;
            if (serviceType.IsInstanceOfType(Security)) return Security;
            return null;
        }

        private AddressEntry Intern(byte[] lna)
        {
            if (lna == null || lna.Length != AddressByteLength) throw new ArgumentException("E4049-24: network address must be " + AddressByteLength + " bytes.");
            string key = lna.ToBase32();
            lock (_entries)
            {
                AddressEntry entry;
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new AddressEntry((byte[])lna.Clone());
                    _entries.Add(key, entry);
                }
                return entry;
            }
        }
    }
}
