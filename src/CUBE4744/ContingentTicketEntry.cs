/*
 * Caches one access ticket for one client certificate. The first read of Ticket authenticates
 * through the parent's client node, and every later read returns the same task. Because the
 * parent's client node is awaited first, requesting a ticket also starts the node if it has not
 * started yet.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;

namespace CUBE4744;

internal class ContingentTicketEntry
{
	private readonly Lazy<Task<IContingentAccessTicket>> _ticket;

	public X509Certificate2 ClientCertificate { get; }

	public CUBE4744ContingentEntry Parent { get; }

	public Task<IContingentAccessTicket> Ticket => _ticket.Value;

	public ContingentTicketEntry(CUBE4744ContingentEntry parent, X509Certificate2 cert)
	{
		Parent = parent;
		ClientCertificate = cert;
		_ticket = new Lazy<Task<IContingentAccessTicket>>(ValidateTicket);
	}

	private async Task<IContingentAccessTicket> ValidateTicket()
	{
		IClientSecurityContext security = new ClientSecurityContext(ClientCertificate);
		AuthOperation authenticate = new AuthOperation(security);
		IContingentClientNode node = await Parent.ClientNode;
		await node.Execute(authenticate);
		IContingentAccessTicket result = authenticate.TicketReceived;
		CUBESecurityMonitor.Report(SecurityEventCode.AccessTicketReceive, result, this);
		return result;
	}
}
