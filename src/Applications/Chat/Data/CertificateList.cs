using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
    /// <summary> A list of certificate status records. </summary> 
	public class CertificateList : RecordSource<CertificateStatus>
	{
		/// <summary>
		/// Null until the first certificate is added.
		/// </summary>
		public List<CertificateStatus> Certificates;

		/// <summary> Gets the Record array. </summary>
		/// <returns> An enumerator that allows foreach to be used to process the records. </returns>
		public override IEnumerable<object> GetRecords() => Certificates;

		public CertificateList WithCertificate( CertificateStatus argument )
		{
			// A null argument is ignored, so the list never holds null entries added here.
			if( argument != null ) {

				Certificates = Certificates ?? new List<CertificateStatus>();

				Certificates.Add( argument );
			}

			return this;
		}
	}
}
