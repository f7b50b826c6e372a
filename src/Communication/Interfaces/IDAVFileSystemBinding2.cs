using System;
using System.IO;
using System.Threading.Tasks;

using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Data;

namespace Communication.Interfaces
{
	/// <summary>
	/// A DAV file system that also reads content, answers property requests and keeps locks.
	/// </summary>
	public interface IDAVFileSystemBinding2 : IDAVFileSystemBinding
	{
		Task ReadContent(IDAVObject info, Stream output);

		DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters parameters);

		DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters parameters);

		/// <summary>
		/// Locks the resource; null when it is locked already.
		/// </summary>
		ILockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout);

		Task<ILockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout);

		/// <summary>
		/// The lockdiscovery answer for the resource (with the given lock, if any).
		/// </summary>
		DAVXmlDocument LockDiscovery(IDAVObject info, ILockToken token);

		/// <summary>
		/// Whether the lock the token names is held (a state token of an If header).
		/// </summary>
		bool IsLockAcquired(string token);
	}
}
