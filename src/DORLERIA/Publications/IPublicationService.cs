using System.Threading.Tasks;

using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;

namespace DORLERIA.Publications
{
    /// <summary>
    /// A repository's publication service: attaches content to anchor keys, signed, and reads what is attached.
    /// </summary>
    public interface IPublicationService
    {
        /// <summary>
        /// The location of the repository.
        /// </summary>
        string Location { get; }

        /// <summary>
        /// Attaches the content to each anchor of <paramref name="argument"/>, signed by
        /// <paramref name="attachmentsigner"/> (a security context; null for the service's own).
        /// </summary>
        Task<PublicationResult> Write(PublicationWriteParameters argument, object attachmentsigner = null);

        /// <summary>
        /// An enumerator over the publications attached to the anchor of <paramref name="argument"/>; their
        /// signers are looked up with <paramref name="resolver"/>.
        /// </summary>
        IPublicationEnumerator Read(PublicationReadParameters argument, ICertificateResolver resolver = null);

        /// <summary>
        /// Checks a publication's signature against its signer's certificate and sets its disposition.
        /// </summary>
        Task<bool> ValidateSignature(PublicationSignature result, ICertificateResolver resolver);
    }
}
