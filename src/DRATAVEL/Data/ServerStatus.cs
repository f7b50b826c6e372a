/*
 * Reports the server's software version, product name, whether it accepts client certificates,
 * container path and timestamp.
 */
using System;

namespace DRATAVEL.Data
{
	public class ServerStatus
	{
		public string SoftwareVersion;
		public string ProductName;
		public bool AcceptsClientCertificates;
		public string ContainerPath;
		public DateTime Timestamp;

		public ServerStatus() { }
	}
}
