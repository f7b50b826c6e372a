using Common;
using BRIVOTEC.Security.Abstract;
using Serialization.BER;
using Serialization.BER.Attributes;

namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// Encapsulates data relevant the certification of an identity.
    /// </summary>
    public class Subject
    {
        /// <summary>
        /// Creates a new subject.
        /// </summary>
        /// <param name="name">contains the name of the subject</param>
        /// <param name="publickey">contains the subject's public key</param>
        public Subject(string name, CUBEPublicKeyInfo publickey)
        {
            // Neither argument is null-checked, but ToString needs PublicKey to be set.
            NetworkName = name;
            PublicKey = publickey;
        }

        /// <summary>
        /// Gets the network name of the certificate subject.
        /// </summary>
        public string NetworkName { get; }

        /// <summary>
        /// Gets or sets the subject's public key.
        /// </summary>
        [BERMapper(typeof(PublicKeyInfoMapper))]
        public CUBEPublicKeyInfo PublicKey { get; set; }

        /// <summary>
        /// Throws if PublicKey is null.
        /// </summary>
        public override string ToString() => GetType().Name + "(" + NetworkName + ", " + PublicKey.KeyIdentifier.To7String() + ")";
    }
}
