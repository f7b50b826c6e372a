using System.Collections.Generic;

namespace Security
{
	/// <summary>
	/// Names granted each access method.
	/// </summary>
	public interface IAccessControlCollection
	{
		/// <summary>
		/// Grants the method to the blank-separated names.
		/// </summary>
		void Grant(AccessMethod method, string name);

		IEnumerable<string> GetNames(AccessMethod method);
	}
}
