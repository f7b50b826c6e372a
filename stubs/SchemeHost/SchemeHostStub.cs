// Stands in for a MibeVia scheme host (an outside web site that can't be had here), and starts the project's own
// minter and validator services of that scheme on loopback. Over HTTP it serves what MIBEVIA.Schemes.SchemeManager
// reads: GET <scheme>manifest.xml (urn:mibevia.net:scheme: SchemeURI, CoinRepositoryURI, CubeNetServiceName,
// MinterGroupName, UnitSupported, ServiceDirectory), GET <scheme>services.xml (the service directory: each registered
// service's certificate and the cubenet: endpoint of the nodes), and POST <scheme>ServiceRegistration.ashx (a service's
// certificate and kind, taken into the directory and answered Accepted). On the network side it binds a BRIVOTEC
// adapter on the cubenet endpoint and runs MinterNetworkNode and ValidatorNetworkNode there, published under the
// scheme's service name; the minter keeps its ledger in the coin repository (the CUBE host).
// Start: mono stubs/SchemeHost/bin/Debug/net48/SchemeHost.exe [--scheme http://127.0.0.1:4719/]
//        [--repository https://127.0.0.1:4712/] [--node 127.0.0.1:4713] [--data <directory>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using Common;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using Security;
using Security.Interfaces.Certificates;
using Security.P4536;
using Security.X509;
using Serialization.BER;
using Security.P4536.Data;

namespace Stubs.SchemeHost
{
	public class SchemeHostStub : IDisposable
	{
		/// <summary>
		/// The name the scheme's nodes are published under, and the minter group of its ledger records.
		/// </summary>
		public const string ServiceName = "vx-scheme";

		private readonly HttpListener _listener = new HttpListener();
		private readonly List<ICredential> _services = new List<ICredential>();
		private readonly Thread _thread;
		private INetworkAdapter _adapter;

		public string SchemeURI { get; }
		public string RepositoryURI { get; }
		public IPEndPoint NodeEndPoint { get; }
		public ICredential MinterCredential { get; }
		public ICredential ValidatorCredential { get; }
		public MinterNetworkNode Minter { get; private set; }
		public ValidatorNetworkNode Validator { get; private set; }

		public SchemeHostStub(string schemeuri, string repositoryuri, IPEndPoint node, string directory)
		{
			SchemeURI = schemeuri.EndsWith("/") ? schemeuri : schemeuri + "/";
			RepositoryURI = repositoryuri;
			NodeEndPoint = node;
			Directory.CreateDirectory(directory);
			MinterCredential = X509Credential.OpenCertificate(LoadCertificate(directory, "vxminter", ServiceKind.minter), ServiceKind.minter);
			ValidatorCredential = X509Credential.OpenCertificate(LoadCertificate(directory, "vxvalidator", ServiceKind.validator), ServiceKind.validator);
			_listener.Prefixes.Add(SchemeURI);
			_listener.Start();
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}

		public static void Main(string[] args)
		{
			string scheme = "http://127.0.0.1:4719/", repository = "https://127.0.0.1:4712/", node = "127.0.0.1:4713", data = "scheme-data";
			new VersatileCommandLineParser()
				.WithOptionRule(1, a => scheme = a[0], "--scheme")
				.WithOptionRule(1, a => repository = a[0], "--repository")
				.WithOptionRule(1, a => node = a[0], "--node")
				.WithOptionRule(1, a => data = a[0], "--data")
				.Parse(args);
			// The coin repository (the CUBE host) serves a self-signed certificate: accepted as the program accepts it.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
			var parts = node.Split(':');
			using (var host = new SchemeHostStub(scheme, repository, new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1])), data))
			{
				host.StartServices().GetAwaiter().GetResult();
				Console.WriteLine("scheme " + host.SchemeURI + " served; minter and validator on cubenet:" + node + ", coin repository " + repository + ".");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		/// <summary>
		/// Binds the adapter on the node endpoint, starts the validator (it registers here while it is made) and the
		/// minter, and publishes both under the service name.
		/// </summary>
		public async Task StartServices()
		{
			_adapter = new InternetNetworkAdapter();
			_adapter.Start();
			_adapter.Bind(NodeEndPoint, BindAction.Bind);
			Validator = await Task.Run(() => new ValidatorNetworkNode(_adapter, SchemeURI, ValidatorCredential));
			Minter = new MinterNetworkNode(_adapter, SchemeURI, MinterCredential);
			await IssueMembership();
			// The minter registers here and finds its membership while it initializes.
			await Task.Run(() => Minter.Service.Initialize());
			await Validator.ServicePublishAsync(ServiceName, false);
			await Minter.ServicePublishAsync(ServiceName, false);
		}

		/// <summary>
		/// The scheme's grant of the minter group to its minter: a group membership certificate (the minter as member
		/// of the scheme's minter group) in a service-membership record under the minter's membership key of the coin
		/// repository, where the minter looks for it. Both are signed with the minter's key, which this host made.
		/// </summary>
		private async Task IssueMembership()
		{
			var manifest = new SchemeManifestDocument();
			manifest.LoadXml(GetManifest().OuterXml);
			var certificate = ((ICredentialX509)MinterCredential).Certificate;
			var minter = new PfxProtectionService().OpenCredential(certificate);
			var gmc = new MembershipSigner(certificate).EncodeGMC(new GroupCertificateData
			{
				GroupURI = manifest.MinterGroupName,
				Assertions = new List<GroupCertificateAssertion> { new GroupCertificateAssertion { UserName = minter.UserName, Role = "member" } },
				Signatures = new List<GroupCertificateSignature> { new GroupCertificateSignature { Signer = new GroupSignerReference { UserName = minter.UserName, KeyIdentifier = minter.KeyIdentifier } } },
			});
			using (var consensus = new CubeConsensusSystem(manifest, MinterCredential, false))
			{
				await consensus.Attach(SchemeComputations.GetServiceMembershipConsensusKey(manifest, minter.UserName, "minter"), new ServiceMembership { CertificateData = gmc }, default, minter.UserName);
			}
		}

		private class MembershipSigner : GroupCertificateSerializerBase
		{
			private readonly X509Certificate2 _certificate;

			public MembershipSigner(X509Certificate2 certificate)
			{
				_certificate = certificate;
			}

			protected override X509Certificate2 ResolveSigner(GroupSignerReference signer) => _certificate;
		}

		/// <summary>
		/// The service's certificate from its PFX in the data directory, made at the first start by the project's
		/// certificate builder with the service-kind extension the scheme's clients read the service's kind from (the PFX
		/// is protected by the service's name: a stand-in's key).
		/// </summary>
		private static X509Certificate2 LoadCertificate(string directory, string name, ServiceKind kind)
		{
			var filename = Path.Combine(directory, name + ".pfx");
			if (!File.Exists(filename))
			{
				var builder = new X509CertificateBuilder { UPN = name, IsServer = false };
				builder.Extensions.Add(new KindExtension(new ServiceKindExtension(kind, false)));
				File.WriteAllBytes(filename, ((X50XCertificate)builder.Create()).Native.ReloadWithPrivateKey(true).Export(X509ContentType.Pfx, name));
			}
			return new X509Certificate2(filename, name, X509KeyStorageFlags.Exportable);
		}

		private class KindExtension : ICertificateExtension
		{
			public KindExtension(X509Extension extension)
			{
				ID = ObjectIdentifier.Parse(extension.Oid.Value);
				RawData = extension.RawData;
			}

			public ObjectIdentifier ID { get; }
			public string DisplayName => "ServiceKind";
			public byte[] RawData { get; set; }
			public BERNode ToNode() => BERNode.CreateSequence(new[] { BERNode.CreateObjectIdentifier(ID), BERNode.CreateOctetString(RawData, null) });
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					var name = context.Request.Url.AbsolutePath.Substring(new Uri(SchemeURI).AbsolutePath.Length);
					XmlDocument answer;
					if (context.Request.HttpMethod == "GET" && name == "manifest.xml")
						answer = GetManifest();
					else if (context.Request.HttpMethod == "GET" && name == "services.xml")
						answer = GetServiceDirectory();
					else if (context.Request.HttpMethod == "POST" && name == "ServiceRegistration.ashx")
						answer = Register(context.Request.InputStream);
					else
						answer = null;
					context.Response.StatusCode = answer == null ? 404 : 200;
					context.Response.ContentType = "application/xml";
					answer?.Save(context.Response.OutputStream);
				}
				catch (Exception ex)
				{
					context.Response.StatusCode = 400;
					var bytes = System.Text.Encoding.UTF8.GetBytes("E4719-01: " + ex.Message);
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				context.Response.Close();
			}
		}

		private XmlDocument GetManifest()
		{
			var document = new XmlDocument();
			var root = document.AppendChild(document.CreateElement("SchemeManifest", SchemeManager.NamespaceURI));
			foreach (var (name, value) in new[]
			{
				("SchemeURI", SchemeURI),
				("CoinRepositoryURI", RepositoryURI),
				("CubeNetServiceName", ServiceName),
				("MinterGroupName", "group:" + ServiceName),
				("UnitSupported", "CHF"),
				("ServiceDirectory", "services.xml"),
			})
			{
				root.AppendChild(document.CreateElement(name, SchemeManager.NamespaceURI)).InnerText = value;
			}
			return document;
		}

		private XmlDocument GetServiceDirectory()
		{
			var document = new SchemeManifestDocument();
			document.BuildServiceDirectory();
			lock (_services)
			{
				document.AddCredentials(_services);
			}
			document.AddNetworkEndpoints(new[] { "cubenet:" + NodeEndPoint });
			return document;
		}

		/// <summary>
		/// A service's registration: its certificate goes into the directory under the kind it names.
		/// </summary>
		private XmlDocument Register(Stream content)
		{
			var request = new SchemeManifestDocument();
			request.Load(content);
			var kind = (ServiceKind)Enum.Parse(typeof(ServiceKind), request.DocumentElement.GetAttribute("Kind"));
			var certificate = request.ReadProperty("Certificate");
			var credential = X509Credential.LoadCertificate(Convert.FromBase64String(certificate), kind);
			lock (_services)
			{
				_services.RemoveAll(c => c.KeyIdentifier.SequenceEqual(credential.KeyIdentifier));
				_services.Add(credential);
			}
			Console.WriteLine("M4719-02: " + kind + " " + credential.DisplayName + " registered.");
			var answer = new SchemeManifestDocument();
			answer.BuildServiceResponse(ServiceDisposition.Accepted, DateTime.UtcNow.AddDays(7));
			return answer;
		}

		public void Dispose()
		{
			Minter?.Dispose();
			Validator?.Dispose();
			_adapter?.Dispose();
			_listener.Close();
		}
	}
}
