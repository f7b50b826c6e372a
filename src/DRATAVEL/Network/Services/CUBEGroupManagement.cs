using System.Linq;
using Common;
using Common.Xml;
using Security.P4536.Data;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;

namespace DRATAVEL.Network.Services
{
    /// <summary>
    /// CUBE function for group management.
    /// </summary>
    /// <status>Draft</status>
    internal static class CUBEGroupManagement
    {
        /// <summary>
        /// Registers a Group Membership Certificate (GMC).
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="content">
        /// A <see cref="byte"/> array that contains the serialized GMC.
        /// </param>
        /// <status>Tested</status>
        public static void RegisterGroupCertificate(
            IFunctionCallContext fcc, byte[] content)
        {
            var pcv = new CubeGroupCertificateValidator(fcc);
            var gmc = pcv.DecodeGMC(content);
            // The SHA-256 of the raw certificate bytes is stored with every record as provenance.
            var evidence = content.ToSHA256();
            // One record is made for each pair of signature and assertion. For example, 2
            // signatures and 3 assertions give 6 records, and an empty list on either side gives
            // none.
            var matrix = (
                from s in gmc.Signatures
                from a in gmc.Assertions
                select ValidateGroupMemberRecord(gmc, s, a, evidence)).ToArray();
            // All records are handed over in a single Manifest call.
            fcc.DA.Manifest(matrix);
            return;
        }

        /// <summary>
        /// Constructs a group member record aggregate from a GMC signature and
        /// GMC assertion.
        /// </summary>
        /// <param name="gmc">
        /// A <see cref="GroupCertificateData"/> instance that represents the
        /// group membership certificate.
        /// </param>
        /// <param name="s">
        /// A <see cref="GroupCertificateSignature"/> that represents the
        /// signature element character to reference.
        /// </param>
        /// <param name="a">
        /// A <see cref="GroupCertificateAssertion"/> that represents the
        /// assertion element character to reference.
        /// </param>
        /// <param name="evidence">
        /// A <see cref="byte"/> array that represents the content hash
        /// for long-term provenance.
        /// </param>
        /// <returns>
        /// A <see cref="GroupMemberRecord"/> that represents the validated
        /// group membership record.
        /// </returns>
        /// <status>Tested</status>
        private static GroupMemberRecord ValidateGroupMemberRecord(
            GroupCertificateData gmc, GroupCertificateSignature s,
            GroupCertificateAssertion a, byte[] evidence)
        {
            // This only copies fields. No signature or key is checked here.
            var result = new GroupMemberRecord();
            result.GroupURI = gmc.GroupURI;
            result.MemberName = a.UserName;
            result.SignerName = s.Signer.UserName;
            result.SignerKeyID = s.Signer.KeyIdentifier;
            result.Evidence = evidence;
            result.RoleName = a.Role;
            return result;
        }
    }
}
