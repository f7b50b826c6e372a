/*
 * Holds one contingent's client state: its manifest, network adapter, endpoints, client node,
 * simulator, and caches of access tickets and tokens. Each is built lazily on first use and then
 * shared by every later caller. Resolution runs as a chain: the client node first starts the
 * simulator if the manager enables it, then awaits the adapter, which awaits the endpoints, which
 * await the manifest. Ticket and token requests raised by the client node are answered from caches
 * keyed per user and per ticket and address, so repeated requests reuse one pending task. Bind
 * only works before the adapter has been requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using BRIVOTEC.Security;
using DRATAVEL;
using CUBE4744.Drivers;
using CUBE4744.Monitoring;
using CUBE4744.Simulation;
using Common;
using Common.Collections;
using Security.X509;

namespace CUBE4744;

internal class CUBE4744ContingentEntry : IContingentEntry
{
	private readonly Lazy<Task<IContingentManifest>> _manifest;

	private readonly Lazy<Task<IContingentClientNode>> _clientnode;

	/// <summary>
	/// Ticket entries keyed by qualified user name, guarded by locking the dictionary itself.
	/// </summary>
	private readonly Dictionary<string, ContingentTicketEntry> _tickets;

	/// <summary>
	/// Token entries keyed by the base32 ticket key, then "@", then the address string, guarded the
	/// same way.
	/// </summary>
	private readonly Dictionary<string, TokenEntry> _tokens;

	private readonly Lazy<Task<INetworkAdapter>> _adapter;

	/// <summary>
	/// Adapter supplied through Bind; while it is null, ValidateAdapter creates its own internet
	/// adapter.
	/// </summary>
	private INetworkAdapter _givenadapter;

	/// <summary>
	/// Endpoints supplied through Bind, placed ahead of the manifest's endpoints when the two are
	/// merged.
	/// </summary>
	private readonly OrderedSet<string> _givenendpoints;

	private readonly Lazy<Task<string[]>> _endpoints;

	private readonly Lazy<IContingentViewer> _viewer;

	private readonly Lazy<Task<IContingentSimulator>> _simulator;

	public Task<INetworkAdapter> Adapter => _adapter.Value;

	public X509Certificate2 DefaultCredential => CUBE4744ContingentManager.Instance.DefaultCredential;

	public Task<IContingentManifest> Manifest => _manifest.Value;

	public Task<IContingentClientNode> ClientNode => _clientnode.Value;

	public string ContingentName { get; }

	private static ContingentManifestCache CMC => ContingentManifestCache.Instance;

	public Task<string[]> EndPoints => _endpoints.Value;

	public CUBE4744ContingentManager Manager { get; }

	public IContingentViewer Viewer => _viewer.Value;

	public Task<IContingentSimulator> Simulator => _simulator.Value;

	/// <summary>
	/// These interface members block on the lazy tasks through Result, so the first call waits for
	/// the manifest lookup and the endpoint connections.
	/// </summary>
	INetworkAdapter IContingentEntry.Adapter => Adapter.Result;

	IContingentManifest IContingentEntry.Manifest => Manifest.Result;

	Task<IContingentManifest> IContingentEntry.GetManifestAsync()
	{
		return Manifest;
	}

	Task<IContingentSimulator> IContingentEntry.GetSimulatorAsync()
	{
		return Simulator;
	}

	Task<IContingentClientNode> IContingentEntry.GetNode()
	{
		return ClientNode;
	}

	public CUBE4744ContingentEntry(CUBE4744ContingentManager manager, string contingent)
	{
		Manager = manager;
		if (!ContingentManifestCache.IsValidContingentName(contingent))
		{
			throw new ArgumentException("E4776-14: contingent name invalid.");
		}
		ContingentName = contingent;
		// Only the lazies are wired here; nothing is looked up, created or connected until a
		// property is read.
		_adapter = new Lazy<Task<INetworkAdapter>>(ValidateAdapter);
		_manifest = new Lazy<Task<IContingentManifest>>(ValidateManifest);
		_clientnode = new Lazy<Task<IContingentClientNode>>(ValidateClientNode);
		_endpoints = new Lazy<Task<string[]>>(ValidateEndPoints);
		_tickets = new Dictionary<string, ContingentTicketEntry>();
		_tokens = new Dictionary<string, TokenEntry>();
		_givenendpoints = new OrderedSet<string>();
		_viewer = new Lazy<IContingentViewer>(ValidateViewer);
		_simulator = new Lazy<Task<IContingentSimulator>>(ValidateSimulator);
	}

	public override string ToString()
	{
		return GetType().Name;
	}

	private void Trace(string message)
	{
		Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
	}

	protected void Check(bool condition, string message = null)
	{
		if (!condition)
		{
			throw new ApplicationException(message ?? "E4764-12: contingent entry CHECK.");
		}
	}

	private Task<IContingentManifest> ValidateManifest()
	{
		return CMC.LookupContingent(ContingentName);
	}

	private async Task<string[]> ValidateEndPoints()
	{
		// Given endpoints are concatenated before the manifest's endpoints and passed through an
		// ordered set before becoming the array.
		return new OrderedSet<string>(_givenendpoints.Concat(((await Manifest)).EndPoints)).ToArray();
	}

	private async Task<INetworkAdapter> ValidateAdapter()
	{
		// Uses the adapter from Bind if one was given, otherwise creates an internet adapter;
		// either way it is connected to each resolved endpoint before being returned.
		INetworkAdapter result = _givenadapter ?? ((Func<INetworkAdapter>)delegate
		{
			Trace("M4780-01: CUBE client adapter creating ...");
			return new InternetNetworkAdapter();
		})();
		string[] endpoints = await EndPoints;
		foreach (string item in endpoints)
		{
			Trace("M4776-16: CUBE client [" + result?.ToString() + "] connect " + item.Quote() + " ...");
			result.Bind(item, BindAction.Connect);
		}
		return result;
	}

	private async Task<IContingentClientNode> ValidateClientNode()
	{
		// The simulator is started before the adapter is resolved, so when simulation is enabled
		// it is running before the adapter binds to its endpoints.
		await EnableSimulator();
		INetworkAdapter adapter = await Adapter;
		ContingentClientNode cnode = new ContingentClientNode(adapter, ContingentName);
		// Handlers are attached before Start, so ticket and token requests raised while the node
		// starts still reach this entry.
		cnode.TicketEvent += OnTicketEvent;
		cnode.TokenEvent += OnTokenEvent;
		await cnode.Start();
		Log.Highlight("M4786-02: contingent client node [{0}] started.", cnode);
		return cnode;
	}

	/// <summary>
	/// Runs on a worker task from OnTicketEvent; failures in the ticket lookup are logged and
	/// handed to the completion callback with a null ticket instead of being thrown.
	/// </summary>
	private async void AcquireTicket(ContingentTicketEventArgs e)
	{
		Exception error = null;
		IContingentAccessTicket ticket = null;
		X509Certificate2 cert = e.Security.GetCertificate();
		try
		{
			ticket = await GetTicket(cert);
			// A ticket without a client certificate counts as a failure; GetTokenEntry checks the
			// same condition.
			Check(ticket.ClientCertificate != null);
		}
		catch (Exception ex)
		{
			error = ex.PruneToSignificant();
			Log.CreateWarning().WithHeader("W4764-13: acquire ticket error: " + error.Message).WithExceptionData(error)
				.Submit();
		}
		e.CompletionCallback(ticket, error);
	}

	private IContingentViewer ValidateViewer()
	{
		return new ContingentViewer(this, DefaultCredential);
	}

	private async Task<IContingentSimulator> ValidateSimulator()
	{
		IContingentManifest manifest = await Manifest;
		ContingentSimulatorConfiguration simcon;
		ContingentSimulatorWrapper result = null;
		// Returns null when the manifest is missing or has no simulator configuration, and
		// EnableSimulator then skips starting.
		if (manifest != null && (simcon = manifest.SimulatorConfiguration) != null)
		{
			result = new ContingentSimulatorWrapper();
			result.Configuration = simcon;
			result.Manifest = manifest;
		}
		return result;
	}

	private async Task EnableSimulator()
	{
		if (Manager.EnableSimulator)
		{
			IContingentSimulator sim = await Simulator;
			if (sim != null)
			{
				await sim.Start();
			}
		}
	}

	private async void OnTokenEvent(object sender, AccessTokenEventArgs args)
	{
		Exception error = null;
		byte[] token = null;
		TokenEntry entry = GetTokenEntry(args.Ticket, args.Address);
		// A current token answers the request at once; otherwise the request is marked pending and
		// completed when the entry's token task finishes, with its exception passed on if it
		// fails.
		if ((args.Token = entry.CurrentToken) == null)
		{
			args.IsPending = true;
			try
			{
				token = await entry.Token;
			}
			catch (Exception ex)
			{
				error = ex;
			}
			args.CompletionCallback(token, error);
		}
	}

	private void OnTicketEvent(object sender, ContingentTicketEventArgs e)
	{
		// The request is marked pending before returning, so the node waits for the callback that
		// AcquireTicket issues later.
		e.IsPending = true;
		Task.Factory.StartNew(delegate
		{
			AcquireTicket(e);
		});
	}

	public void Bind(INetworkAdapter adapter, params string[] endpoints)
	{
		// Once the adapter lazy exists it has already read the given adapter and endpoints, so
		// later values would be ignored.
		if (_adapter.IsValueCreated)
		{
			throw new InvalidOperationException("E4776-15: adapter was already created.");
		}
		_givenadapter = adapter;
		foreach (string s in endpoints)
		{
			_givenendpoints.Add(s);
		}
	}

	public async Task<IContingentAccessTicket> GetTicket(X509Certificate2 credential)
	{
		// Tickets are cached per qualified user name, so a second certificate with the same user
		// name gets the ticket of the first certificate.
		string username = credential.GetQualifiedUserName();
		ContingentTicketEntry entry = GetTicketEntry(username, credential);
		return await entry.Ticket;
	}

	public async Task<ICUBE4365Client> GetClient(X509Certificate2 credential)
	{
		return new CUBE4744ContingentClient(await ClientNode, credential);
	}

	/// <summary>
	/// Without a certificate, an unknown user returns null rather than creating an entry.
	/// </summary>
	private ContingentTicketEntry GetTicketEntry(string username, X509Certificate2 cert = null)
	{
		ContingentTicketEntry value;
		lock (_tickets)
		{
			if (!_tickets.TryGetValue(username, out value) && cert != null)
			{
				value = new ContingentTicketEntry(this, cert);
				_tickets.Add(username, value);
			}
		}
		return value;
	}

	private TokenEntry GetTokenEntry(IContingentAccessTicket ticket, NetworkAddress address)
	{
		Check(ticket.ClientCertificate != null);
		// One ticket gets a separate token entry for each address it is used with.
		string key = ticket.TicketKey.ToBase32() + "@" + address.SAddress;
		TokenEntry value;
		lock (_tokens)
		{
			if (!_tokens.TryGetValue(key, out value))
			{
				value = new TokenEntry(this, ticket, address);
				_tokens.Add(key, value);
			}
		}
		return value;
	}
}
