using Common;

using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

using Aes = System.Security.Cryptography.Aes;

namespace BRIVOTEC.Components.Security
{
	/// <summary>
	/// 
	/// </summary>
	public class ServiceAuthentication : AuthenticationManager
	{
		/// <summary>
		/// 
		/// </summary>
		public ServiceAuthentication()
		{

		}
	}
}
