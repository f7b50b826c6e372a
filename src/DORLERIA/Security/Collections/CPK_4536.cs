/*
 * Wraps a collection protection key for one recipient certificate as CMS enveloped data, and
 * unwraps it again. Encode writes the key material and the default protection algorithm into a
 * cryptogram, encrypts it to the certificate (identified by subject key identifier) and returns
 * the encoded envelope. Decode reverses this with the certificate's private key and loads the key
 * from the decrypted cryptogram.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using DORLERIA.Security.Data;

namespace DORLERIA.Security.Collections
{
    internal class CPK_4536
    {
        // statics
        public static CollectionProtectionKey Decode(byte[] content, X509Certificate2 certificate)
        {
            CollectionProtectionKey cpk;

            EnvelopedCms ecms = new EnvelopedCms();
            ecms.Decode(content);

            // Only the first recipient in the envelope is tried, so decryption depends on that
            // recipient matching the given certificate.
            RecipientInfo recipient = ecms.RecipientInfos.Cast<RecipientInfo>().First();

            X509Certificate2Collection collection = new X509Certificate2Collection(certificate);
            ecms.Decrypt(recipient, collection);

            CryptogramContent cryptogram = new SecurityDataSerializer().DecodeCryptogram(ecms.ContentInfo.Content);
            cpk = CollectionProtectionKey.Load(cryptogram);
            
            return cpk;
        }

        public static byte[] Encode(ICollectionProtectionKey argcpk, X509Certificate2 certificate)
        {
            byte[] result;
            
            // Only the concrete CollectionProtectionKey type is accepted; a null argument or any
            // other implementation raises ArgumentNullException.
            CollectionProtectionKey cpk = (argcpk as CollectionProtectionKey) ?? throw new ArgumentNullException(nameof(argcpk));

            CryptogramContent content = new ();
            content.Algorithm = CollectionProtectionKey.DefaultProtectionAlgorithm;
            content.KeyMaterial = cpk.GetKeyMaterial();
            byte[] cryptogram = new SecurityDataSerializer().EncodeCryptogram(content);

            CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.SubjectKeyIdentifier, certificate);

            ContentInfo cinfo = new (cryptogram);

            EnvelopedCms ecms = new EnvelopedCms(cinfo);
            ecms.Encrypt(recipient);

            result = ecms.Encode();
            return result;
        }
    }
}
