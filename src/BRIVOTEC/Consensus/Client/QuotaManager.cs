/*
 * Receives quota promise registrations for the client through one Register method.
 */
using System.Security;

using Common;

using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Client
{
	public class QuotaManager
	{
		public void Register(QuotaPromise promise) { }
	}
}
