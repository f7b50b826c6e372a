using Serialization.BER;

namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// A certificate extension: its identifier, its encoded value and its BER form.
	/// </summary>
	public interface ICertificateExtension
	{
		ObjectIdentifier ID { get; }

		string DisplayName { get; }

		byte[] RawData { get; set; }

		/// <summary>
		/// The Extension SEQUENCE (identifier, critical flag, value).
		/// </summary>
		BERNode ToNode();
	}
}
