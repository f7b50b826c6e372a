using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// The workspace's registry of security contexts by user name: the user's own credentials and the public
    /// certificates of others.
    /// </summary>
    public interface ICertificateManager
    {
        /// <summary>
        /// Every registered context.
        /// </summary>
        IEnumerable<ISecurityContext> Contexts { get; }

        /// <summary>
        /// Registers a context; when one for the same certificate is already registered, that one is returned.
        /// </summary>
        ISecurityContext RegisterContext(ISecurityContext context);

        /// <summary>
        /// The context registered for <paramref name="username"/>, or null. With <paramref name="allowpublic"/> false
        /// only a context holding its private key is returned.
        /// </summary>
        ISecurityContext LookupContext(string username, bool allowpublic);

        Task<ISecurityContext> LookupContextAsync(string username);

        /// <summary>
        /// Opens public certificate content and registers it.
        /// </summary>
        ISecurityContext LoadCertificate(Stream certdata);
    }
}
