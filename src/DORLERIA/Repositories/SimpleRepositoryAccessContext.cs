/*
 * Wraps a security context so it can be passed where a repository access context is expected; the
 * context never changes after construction.
 */
using Security.Context;

namespace DORLERIA.Repositories
{
	public class SimpleRepositoryAccessContext : IRepositoryAccessContext
	{
		public ISecurityContext Security { get; }

		public SimpleRepositoryAccessContext(ISecurityContext security)
		{
			this.Security = security;
		}
	}
}
