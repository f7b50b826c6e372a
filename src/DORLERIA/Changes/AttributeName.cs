using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Changes
{
	/// <summary>
	/// Provides safe attribute name for the change-attribute: a name with the syntax of a
	/// filename, prefixed with <c>:$</c>.
	/// </summary>
	public class AttributeName
	{
		/// <summary>
		/// Name including the <c>:$</c> prefix.
		/// </summary>
		public readonly string PathName;
		/// <summary>
		/// Name without the <c>:$</c> prefix.
		/// </summary>
		public readonly string FileName;

		/// <summary>
		/// Every instance carries the ":$" prefix, so FileName is always PathName minus its first
		/// two characters.
		/// </summary>
		private AttributeName (string pathname) {
			if(!pathname.StartsWith(":$"))
                throw new ArgumentException ("Invalid [AttributeName] argument; pathname must start with ':$'.");
			PathName = pathname;
			FileName = pathname.Substring(2);
		}
		public static AttributeName FromFileName (string filename) {
			if(!Common.NameValidation.ValidateFileName(filename))
                throw new ArgumentException ("Invalid [AttributeName] argument; must conform to filename.");
			// Example: "notes" becomes PathName ":$notes" and FileName "notes".
			return new AttributeName (":$" + filename);
		}
		public static AttributeName FromPathName (IEnumerable<string> path) {
			// Only the last path segment is used, and it must already start with ":$".
			return new AttributeName (path.Last ());
		}
		public override string ToString () {
			return "AttributeName(" + this.PathName + ")";
		}

	}
}
