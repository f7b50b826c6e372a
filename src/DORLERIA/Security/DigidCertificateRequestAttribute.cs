using Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Serialization.BER;


namespace DORLERIA.Security
{
    /// <summary>
    /// DigidCertificateRequestAttribute implements OIDs and encoding logic for certificate-request extensions.
    /// </summary>
    public class DigidCertificateRequestAttribute : X509Extension
    {
        //binding: dorleria.asn1 (OR.P4994)

        /// <summary>
        /// OID to bind the requested-repositories extension.
        /// </summary>
        public const string RequestedRepositoriesExtensionOID = "1.3.6.1.3.64584.4994.2";

        /// <summary>
        /// OID to bind the requested-services
        /// </summary>
        public const string RequestedServicesExtensionOID = "1.3.6.1.3.64584.4994.3";


        /// <summary>
        /// The extension is always encoded as non-critical.
        /// </summary>
        private DigidCertificateRequestAttribute(string oid, params string[] servicenames) :
            base(oid, EncodeBody(servicenames), false)
        { }


        /// <summary>
        ///  Create ServiceNames extension.
        /// </summary>
        public static X509Extension CreateServiceNames(params string[] names)
        {
            return new DigidCertificateRequestAttribute(RequestedServicesExtensionOID, names);
        }

        /// <summary>
        /// Create repository locations extension.
        /// </summary>
        public static X509Extension CreateRepositoryLocations(params string[] uris)
        {
            return new DigidCertificateRequestAttribute(RequestedRepositoriesExtensionOID, uris);
        }


        /// <summary>
        /// Each string becomes a UTF8String inside one sequence; an empty array yields an empty
        /// sequence.
        /// </summary>
        private static byte[] EncodeBody(string[] servicenames)
        {
            var sequence = BERNode.CreateSequence(
                                           servicenames.Select
                                         (s => BERNode.CreateUTF8String(s))
                                         .ToArray()
                                     );

            return sequence.GetOuterBytes();
        }
    }
}
