/*
 * Maps a URL to a server identifier, session support mode and priority.
 */
namespace Communication.Interfaces {
	public class WebServerMapping {
		public string URL;
		public byte[] ServerIdentifier;
		public WebSessionSupport SessionSupport;
		public double Priority;
	}
}
