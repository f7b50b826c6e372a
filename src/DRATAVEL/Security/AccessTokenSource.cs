using System;
using System.Threading.Tasks;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Wrapper class for access to authentication tokens. This implementation uses
	/// the source function provided to get the token.
	/// </summary>
	/// 
	public class AccessTokenSource : IAccessTokenFactory
	{
		/// <summary>
		/// Construct with a function to provide data on demand.
		/// </summary>
		/// 
		public AccessTokenSource (Func<Task<string>> factory) => Factory = factory;
		/// <summary>
		/// A new token is produced by the factory on every call; nothing is cached here.
		/// </summary>
		public Task<string> GetToken () => Factory();

		private Func<Task<string>> Factory { get; }
	}

}
