/*
 * Event arguments carrying a certificate as an untyped object plus a trust flag.
 */
using System;

namespace Communication.Interfaces {
	public class HttpCertificateEventArgs : EventArgs {
		public object    Certificate;
		public bool      IsTrusted;
	}
}
