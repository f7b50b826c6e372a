using Common;
using MIBEVIA.Security;
namespace MIBEVIA.Schemes
{
    /// <summary>
    /// Routines to compute for scheme-related information.
    /// </summary>
    public static class SchemeComputations
    {
        /// <summary>
        /// Given a manifest document, determine the consensus-key.
        /// </summary>
        public static byte[] GetServiceMembershipConsensusKey(ISchemeManifest manifest, string memberusername, string groupkind)
        {
            /*
             * V5084: consensus key is a function of the scheme-uri, the 
             * consensus group kind, and the member username.
             */
            return new[] { manifest.SchemeURI, "membership-5085-02", groupkind, memberusername }.ToSeparatorList(":").ToSHA256();
        }
    }
}
