/*
 * Holds a virtual path with its handler type, hiding the type reference column.
 */
using global::MIF.Data.Attributes;

namespace Communication.Interfaces.HTTP.MIF {
	public class HttpVirtualDirectoryMI {
		public string Path;

		[MIColumnHidden]
		public string HandlerTypeReference;
		public string HandlerTypeName;
	}
}
