using DORLERIA.Repositories.Abstract;
using System;

namespace DORLERIA.Repositories
{
	/// <summary>
	/// Represents special repository URIs for a local repository to support features:
	/// - file: access on client side; download the remote repository first;
	/// </summary>
	internal class LocalRepositoryEntry : RepositoryEntry
	{
		public LocalRepositoryEntry(RepositoryManager manager) : base(manager, ".") { }

		public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
		{
			// The local entry provides only the local stream cache; any service type it does not
			// implement throws.
			object value = Manager.LocalStreamCache;
			if (typeof(T).IsAssignableFrom(value.GetType()))
			{
				result = (T)value;
			}
			else
			{
				throw new NotSupportedException(string.Format("E4374-21: DORLERIA repository local service [{0}] was not supported.", typeof(T)));
			}
		}
	}
}
