/*
 * Identity credential status: user, key identifier, service, availability and password flags,
 * repository choice, recovery and voucher codes, and a certificate list allowed to be null.
 */
using Common;

namespace Applications.Chat.Data.DIGID
{
	public class DigidStatusResult
	{
		public string UserName;

		public string KeyIdentifier;

		public string ServiceURI;

		public bool IsCredentialAvailable;

		public bool IsPasswordRequired;

		public bool IsRepositorySelected;

		public DigidDisposition Disposition;

		public CredentialSource CredentialSource;

		public string SelectedRepository;

		public string RecoveryCode;

		public RepositoryList RepositoryURIs;

		[ColumnDescriptor("certificate-list", allowNull: true)]
		public CertificateList Certificates;

		public string VoucherCode;
	}
}
