using Communication.Server.HTTP.Data;

namespace DRATAVEL.Network.Abstract
{
	/// <summary>
	/// Decides on the TLS client certificates a CUBE host is offered: validates each one and
	/// resolves it to the caller's authorization ticket.
	/// </summary>
	public interface IClientCertificateManager
	{
		CertificateValidationResult ValidateCertificate (CertificateValidationParameters p);
	}
}
