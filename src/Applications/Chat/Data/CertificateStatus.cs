namespace Applications.Chat.Data
{
	/// <summary> Information record that provides certificate status. </summary>
	public class CertificateStatus
	{
		/// <summary> Gets or sets the simple name. </summary>
		[Common.ColumnDescriptor( null, true, null, false, false, null, 0, null, null, null, null, null )]
		public string SimpleName;
		/// <summary> Gets or sets the certificate hash. </summary>
		public string CertificateHash;
		/// <summary> Gets or sets the key fingerprint. </summary>
		public string KeyIdentifier;
		/// <summary> Gets or sets the subject key identifier. </summary>
		public string SubjectKeyIdentifier;
		/// <summary> Gets or sets the signature algorithm. </summary>
		public string SignatureAlgorithm;
		/// <summary> Gets or sets the size of the key. </summary>
		public int KeySize;
		/// <summary> Gets or sets the disposition. </summary>
		public CertificateDisposition Disposition;
		/// <summary> Gets or sets the name of the issuer. </summary>
		public string IssuerName;
		/// <summary> Gets or sets the subject name. </summary>
		public string SubjectName;
		/// <summary> Gets or sets the repository uri. </summary>
		public UriCollection RepositoryURIs;
		/// <summary>
		/// Name of the user the certificate relates to; left null when no user applies.
		/// </summary>
		public string UserName;
		/// <summary> Name of the icon rid to use with this item. </summary>
		public string IconRID;
	}
}
