/*
 * Gives the manager's volatile store as the repository service for the entry named "#", and does
 * not look at the access context it is given.
 */
using System;

namespace DORLERIA.Repositories
{
	using DORLERIA.Repositories.Abstract;

	internal class VolatileRepositoryEntry : RepositoryEntry
	{
		public VolatileRepositoryEntry(RepositoryManager manager) : base(manager, "#")
		{
		}

		public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
		{
			Object service = Manager.VolatileStore;

			// If the store cannot be assigned to the requested type, this throws rather than
			// handing back a default value.
			if (typeof(T).IsAssignableFrom(service.GetType()) )
				result = (T)service;
			else
				throw new NotSupportedException($"E4375-01: DORLERIA repository volatile service [{typeof(T)}] was not supported.");
		}
	}
}
