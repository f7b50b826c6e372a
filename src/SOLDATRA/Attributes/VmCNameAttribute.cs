/*
 * Attribute carrying one string, exposed as CName.
 */
using System;

namespace SOLDATRA.Attributes
{
	public class VmCNameAttribute : System.Attribute 
	{	
		public string CName { get; private set; }
		public VmCNameAttribute(string cname) { this.CName = cname; }
	}
}
