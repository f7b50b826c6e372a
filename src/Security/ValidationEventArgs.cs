/*
 * Event data carrying a certificate, its key, a ValidationEventCode and writable flags such as
 * AllowTrust, Handled and Reject.
 */
namespace Security
{
	using Security.Interfaces.Certificates;
	using System;
	using System.Security.Cryptography;

	public class ValidationEventArgs : EventArgs
	{
		public Boolean AllowTrust { get; set; }
		public Boolean IsSelfSigned { get; set; }

		public ICertificate Certificate { get; set; }

		public Key Key { get; set; }
		public ValidationEventCode Code;
		public Boolean Handled;
		public Boolean Reject;
	}
}
