using System.Threading.Tasks;

using DORLERIA.Security.Data;

using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// Moves a credential, private key included, out of and into a protection service.
    /// </summary>
    public interface ISecurityTransfer
    {
        /// <summary>
        /// The credential as PKCS#12 content, protected by the password of <paramref name="parameters"/>.
        /// </summary>
        Task<byte[]> Export(ISecurityContext context, SecurityExportParameters parameters);

        Task<ISecurityContext> Import(SecurityImportParameters parameters);
    }
}
