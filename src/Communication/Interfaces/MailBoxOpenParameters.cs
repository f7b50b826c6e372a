/*
 * Holds a catalog, requested name and credential, the first and last untyped.
 */
namespace Communication.Interfaces {
	public class MailBoxOpenParameters {
		public object Catalog;
		public string RequestedName;
		public object Credential;
	}
}
