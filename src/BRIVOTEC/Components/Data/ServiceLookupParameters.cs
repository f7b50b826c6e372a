namespace BRIVOTEC.Components.Data
{
	/// <summary>
	/// 
	/// </summary>
	public class ServiceLookupParameters
	{
		/// <summary>
		/// 
		/// </summary>
		public string ServiceName;

		/// <summary>
		/// 
		/// </summary>
		public int Depth;
	}
}
