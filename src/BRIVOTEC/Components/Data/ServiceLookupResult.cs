using System.Collections.Generic;

using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Components.Data
{
	/// <summary>
	/// 
	/// </summary>
	public class ServiceLookupResult
	{
		/// <summary>
		/// 
		/// </summary>
		public string ServiceName;

		/// <summary>
		/// 
		/// </summary>
		public List<ServiceEndpointDescriptor> Endpoints;
	}
}
