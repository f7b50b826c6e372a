using System.Collections.Generic;
using System.IO;

using Communication.Interfaces.DAV;

namespace Communication.Interfaces
{
	/// <summary>
	/// The file system a DAV handler serves.
	/// </summary>
	public interface IDAVFileSystemBinding
	{
		/// <summary>
		/// Looks a path up; a missing resource gives an object that does not exist.
		/// </summary>
		IDAVObject GetSingle(IEnumerable<string> path);

		IDAVObject CreateFile(IDAVObject info);

		void CreateCollection(IDAVObject info);

		void Delete(IDAVObject info);

		void CopyMove(IDAVObject info, string[] destination, bool ismove);

		IDAVStreamBinding GetStreamBinding(IDAVObject info, ILockToken acquiredlock);

		void Unlock(IDAVObject info, string locktoken);

		/// <summary>
		/// Writes the resource in the given format (a directory listing, a property list, ...).
		/// </summary>
		void GetContent(IDAVObject info, DAVContentFormat format, Stream output);
	}
}
