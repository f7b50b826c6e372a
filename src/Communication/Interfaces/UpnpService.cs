/*
 * Lists discovered and published UPnP services as descriptors holding location, server, ST and USN
 * strings; the status class names an HTML converter.
 */
namespace Communication.Interfaces {
	[Common.HtmlConverterBinding("NetworkStatusToHtmlConverter")]
	public class UpnpNetworkStatus {
		public UpnpServiceDescriptor[]   DiscoveredServices;
		public UpnpServiceDescriptor[]   PublishedServices;
	}

	public class UpnpServiceDescriptor {
		public string         Location;
		public string         Server;
		public string         ST;
		public string         USN;
	}
}
