using System;

namespace Common {
	/// <summary>
	/// Used to setup descriptor for the data set.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class DataSetDescriptorAttribute : Attribute {
		public string DataSetName { get; }
		public bool   EnableAutoGrid { get; }

		public string ViewMode { get; }

		/// <summary>
		/// Every argument is optional; unset names stay null and the auto grid is off.
		/// </summary>
		public DataSetDescriptorAttribute(string datasetname=null, string viewmode = null, bool enableautogrid = false) {
			DataSetName = datasetname;
			EnableAutoGrid = enableautogrid;
			ViewMode = viewmode;
		}
	}
}
