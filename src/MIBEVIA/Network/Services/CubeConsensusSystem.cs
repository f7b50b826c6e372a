namespace MIBEVIA.Network.Services {
	using System;
	using System.Linq;
	using System.Threading.Tasks;
	
	using Common;

	using DORLERIA.Security;

	using DRATAVEL;
	using DRATAVEL.Data;
	using DRATAVEL.Converters;
	using DRATAVEL.Security;
	using DRATAVEL.Network;

	using global::Security.Context;

	using global::Serialization.OBTANOR;

	using MIBEVIA.Data.Abstract;
	using MIBEVIA.Data.Consensus;
	using MIBEVIA.Exceptions;
	using MIBEVIA.Schemes;
	using MIBEVIA.Security;
	using MIBEVIA.Serialization;

	/// <summary>
	/// Implements <see cref="IConsensusSystem"/> on top of a remote
	/// consensus repository client.
	/// </summary>

	public class CubeConsensusSystem : IConsensusSystem, IDisposable {

		/// <summary>
		/// Creates a new <see cref="CubeConsensusSystem"/> instance for the 
		/// specified <paramref name="manifest"/> associated with <paramref name="mintercredential"/>. 
		/// </summary>

		public CubeConsensusSystem(
			 ISchemeManifest manifest,
			 ICredential mintercredential,
			 bool forminter) {

			this.Manifest = manifest;
			this.Credential = mintercredential;

			this.Protection = new PfxProtectionService();

			this.IsMembershipRequired = forminter;

			// Each lazy value is built on first use, not here, so a bad credential or an
			// unreachable repository surfaces at the first call that needs it rather than in the
			// constructor.
			_repository = new Lazy<Task<ICUBE4365Client>>(ValidateRepository);
			_signerreference = new Lazy<SignerReference>(ValidateSignerReference);
			_security = new Lazy<ISecurityContext>(ValidateSecurity);
	
			// Membership starts as an unevaluated lazy task. The repository is not contacted until
			// a query awaits Membership or a caller reads it.
			InvalidateMembership();
		}

		public override string ToString() => GetType().Name;

		/// <summary>
		/// Closes the repository connection, if one was made.
		/// </summary>
		public void Dispose() {
			if (_repository.IsValueCreated &&
				 _repository.Value.Status == TaskStatus.RanToCompletion &&
				 _repository.Value.Result is IDisposable repository)
				repository.Dispose();
		}

		/// <inheritdoc/>
		public ISchemeManifest Manifest { get; }

		/// <inheritdoc/>
		public string Location => Manifest.CoinRepositoryURI;

		/// <inheritdoc/>
		public ICredential Credential { get; }

		/// <inheritdoc/>
		public bool IsMembershipRequired { get; }

		/// <inheritdoc/>
		public Task<ServiceMembership> Membership => _membership.Value;

		/// <summary>
		/// Gets a function that returns a signer <see cref="ICredential"/>
		/// for a given user name.
		/// </summary>
		/// 
		public Func<string, Task<ICredential>> SignerLookup { get; set; }

		/// <summary>
		/// Gets the <see cref="PfxProtectionService"/> instance for security checks.
		/// </summary>

		protected PfxProtectionService Protection { get; }

		/// <summary>
		/// Gets the connected <see cref="ICUBE4365Client"/>
		/// to the remote repository.
		/// </summary>

		protected Task<ICUBE4365Client> Repository => _repository.Value;

		/// <summary>
		/// Gets the <see cref="StatusResponse"/> of the current repository.
		/// </summary>

		protected StatusResponse RepositoryStatus { get; private set; }

		/// <summary>
		/// Gets the <see cref="ISecurityContext"/>.
		/// </summary>

		protected ISecurityContext Security => _security.Value;

		/// <summary>
		/// Gets the signer reference.
		/// </summary>
		/// 
		protected SignerReference SignerReference => _signerreference.Value;

		#region class-local (DEBUG)

		/// <summary>
		/// Gets a value indicating whether verbose tracing is enabled.
		/// </summary>

		protected virtual bool Verbose =>
			 ClassTrace.IsTraceEnabled(typeof(CubeConsensusSystem));

		/// <summary>
		/// Traces the message and data if the condition is met.
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="message"></param>
		/// <param name="data"></param>
		protected void Trace(
			 bool condition,
			 string message,
			 params object[] data) {

			Trace(condition, LogSeverity.debug, message, data);
		}

		protected void Trace(
			 bool condition,
			 LogSeverity severity,
			 string message,
			 params object[] data) {

			if (condition) {
				Log
					.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.WithData(Log.GetStackTrace())
					.Submit();
			}
		}

		#endregion

		#region attachment access (task-local)

		/// <inheritdoc/>
		public async Task Attach(
			 byte[] consensuskey,
			 ConsensusAttachment attachment,
			 DateTime timestamp,
			 string reader = null) {

			string contenttype =
				this.GetContentTypeForAttachment(attachment);

			var content =
				new AttachmentSerializer().SerializeToArray(attachment);

			var result = await Attach(
								consensuskey,
								content,
								contenttype,
								timestamp,
								reader);

			// The trace runs only after a successful attach. A failed attach throws before
			// anything is logged.
			Trace(Verbose, $"M5076-17: VXCCV consensus {DigestFormatter.To20String(consensuskey)} element [{attachment.GetType().Name}] attached:",
				 ObjectDebugFormatter.ToDebugString(attachment),
				 ObjectDebugFormatter.ToDebugString(result));
		}


		/// <inheritdoc/>
		public async Task<AccountRegistration> QueryAccountRegistration(
			 byte[] consensuskey) {

			await EnsureMembership();

			return await QueryLast<AccountRegistration>(
							consensuskey,
							contenttype: "mibevia/account-registration");
		}

		/// <inheritdoc/>
		public async Task<AccountState> QueryAccountState(
			 byte[] consensuskey) {

			await EnsureMembership();

			return await QueryLast<AccountState>(
							consensuskey,
							contenttype: "mibevia/account-state");
		}

		/// <inheritdoc/>
		public async Task<CoinAttachment> QueryCoin(
			 byte[] coinanchor) {

			await EnsureMembership();

			return await QueryLast<CoinAttachment>(
							coinanchor,
							contenttype: "mibevia/coin");
		}

		/// <inheritdoc/>
		public Task<ServiceMembership> QueryServiceMembership(
			 byte[] anchor = null) {

			// When no anchor is given, the query reads this service's own minter membership.
			// Unlike the other queries, it never awaits membership first, which would otherwise
			// recurse into ValidateMembership.
			var key = anchor ??
				SchemeComputations.GetServiceMembershipConsensusKey(
					Manifest, Security.UserName, "minter");

			var type = "mibevia/service-group";

			return QueryLast<ServiceMembership>(key, type);
		}

		#endregion

		#region attachment transact (class-local, task-local)

		private async Task EnsureMembership() {
			// When membership is not required, queries skip the registration step entirely.
			if (IsMembershipRequired)
				await Membership;
		}

		/// <summary>
		/// Attach the specified <paramref name="consensuskey"/>,
		/// <paramref name="content"/>, <paramref name="contenttype"/>, and
		/// <paramref name="timestamp"/> as a <see cref="AttachResult"/>
		/// at the <see cref="Repository"/>
		/// client.
		/// </summary>
		/// <param name="consensuskey"></param>
		/// <param name="content"></param>
		/// <param name="contenttype"></param>
		/// <param name="timestamp"></param>
		/// <returns>
		/// A <see cref="Task"/> with a <see cref="AttachResult"/> for the 
		/// data.
		/// </returns>

		private async Task<AttachResult> Attach(
			 byte[] consensuskey,
			 byte[] content,
			 string contenttype,
			 DateTime timestamp,
			 string reader = null) {

			AttachParameters p;
			AttachResult result;
			ICUBE4365Client repository;

			// By default, only the minter group is granted read access to the attached record.
			reader = reader ?? Manifest.MinterGroupName;

			p = new AttachParameters();
			p.ActionCode = AttachAction.Attach;
			p.ContentType = contenttype;
			p.Content = content;
			p.Index = ".";

			p.AccessControl = new AttachmentAccessControl()
				.WithEntry(reader,
					 AccessPrivilege.Read);

			// The signature is computed over the consensus key and the fully populated parameters,
			// so ContentType, Content, Index and AccessControl must be set before this call.
			p.Signature = SignAttachment(
				 consensuskey, p, timestamp);

			repository = await Repository;

			var r = await repository.Attach(
				 consensuskey, new[] { p });

			// Only the first result is used, since exactly one parameter set is sent per call.
			result = r.Results.FirstOrDefault();

			if (result == null) {
				throw new ApplicationException("E5076-07: VXCCS attachment result NOT received.");
			}

			return result;
		}

		/// <summary>
		/// Query for the last <see cref="AttachResult"/> of 
		/// <paramref name="contenttype"/> for the 
		/// <paramref name="consensuskey"/> at the
		/// <see cref="Repository"/> client. 
		/// </summary>
		/// <param name="consensuskey"></param>
		/// <param name="contenttype"></param>
		/// <returns>
		/// A <see cref="Task"/> with the deserialized object
		/// of <see cref="Type"/><typeparamref name="T"/>.
		/// </returns>
		///
		private async Task<T> QueryLast<T>(
			 byte[] consensuskey,
			 string contenttype) {

			var p = new QueryParameters();
			AttachResult found = null;

			var repository = await Repository;

			p.Direction =
				QueryDirection.Backward;

			p.ContentType =
				contenttype;

			p.ContentIndex =
				".";

			p.Before =
					default(DateTime);

			// Paging runs newest to oldest. Before starts at the default DateTime, and after each
			// attachment it is moved to that attachment's update time, so the next request resumes
			// behind everything already seen.
			while (found == null) {

				var query = new QueryRequest {
					AnchorKey = consensuskey,
					WantContent = true,
					Parameters = p
				};

				var response = await repository.Query(query);

				var attachments = response.Attachments;

				// An empty or null page ends the search, and the result then falls back to
				// default(T), which is null for these record types.
				if (attachments != null && attachments.Any()) {
					foreach (var attachment in attachments) {
						p.Before =
							  attachment.UpdateTime;

						// Both the content type and at least one verifiable signature are
						// required. A newer record that fails either check is skipped, so an older
						// valid one can still be returned.
						if (contenttype == attachment.ContentType &&
							 await this.IsValidAttachment(consensuskey, attachment, contenttype)) {
							found = attachment;
							break;
						}
					}
				} else {
					break;
				}
			}

			var result = found == null ? default(T) :
				new AttachmentSerializer()
				.DeserializeFromBuffer<T>(found.Content);

			return result;
		}

		/// <summary>
		/// TRUE if the specified attachment is has at least one valid signature.
		/// </summary>
		/// <param name="consensuskey"></param>
		/// <param name="attachment"></param>
		/// <param name="contenttype"></param>
		/// <returns></returns>
		///
		private async Task<bool> IsValidAttachment(
			 byte[] consensuskey,
			 AttachResult attachment,
			 string contenttype) {

			int numberofvalidsignatures = 0;

			// A null signature list counts as zero signatures, so the attachment is rejected
			// rather than throwing.
			foreach (var asig in attachment.Signatures ?? Enumerable.Empty<AttachmentSignature>()) {
				var signer = await LookupAttachmentSigner(asig.UserName);
				if (signer != null) {
					var atbs = new AttachmentToBeSigned(consensuskey, attachment);
					if (new AttachmentSignatureFormatter(signer).VerifySignature(atbs, asig)) {
						numberofvalidsignatures++;
					}
				}
			}

			// One valid signature is enough. For example, three signatures with one verifiable
			// gives true.
			var result = 0 < numberofvalidsignatures;

			if (Verbose) {
				Log
					.Create(result ? LogSeverity.message : LogSeverity.warning)
					.WithHeader($"R5076-11: VXCCS signature validation ({DigestFormatter.To20String(consensuskey)}, {contenttype}) found {numberofvalidsignatures} valid signatures:")
					.WithFormattedData(attachment)
					.Submit();
			}

			return result;
		}

		#endregion

		#region credentialing ..

		/// <summary>
		/// The signer is resolved per signature. The own user name uses the local certificate,
		/// other names go through SignerLookup, and a lookup that throws yields null, so that
		/// signature is simply not counted.
		/// </summary>
		private async Task<IAttachmentSigner> LookupAttachmentSigner(string username) {
			IAttachmentSigner result;

			if (username == Security.UserName) {
				result = new X509AttachmentSigner(Security.GetX509Certificate2());
			} else if (SignerLookup != null) {
				Trace(Verbose, LogSeverity.debug, $"R5077-18: VXCCS attachment signer {username.Quote()} lookup ...");

				try {
					result = new CubeAttachmentSigner(
						await SignerLookup(username));
				} catch (Exception e) {
					Trace(true, LogSeverity.warning, $"W5083-18: attachment signer {username.Quote()} was not found:", e);
					result = null;
				}
			} else {
				// Reaching this branch means a foreign signer appeared with no lookup configured.
				// The exception propagates out of the whole query instead of rejecting only the
				// one signature.
				throw new NotSupportedException("E5078-10: VXCCS signer lookup not configured.");
			}

			return result;
		}

		#endregion

		#region implmentation (private)

		/// <summary>
		/// Gets the repository connection.
		/// </summary>
		/// 
		private Lazy<Task<ICUBE4365Client>> _repository;

		/// <summary>
		/// Gets the <see cref="SignerReference"/> for this repository/service.
		/// </summary>
		readonly Lazy<SignerReference> _signerreference;

		/// <summary>
		/// Gets the <see cref="ISecurityContext"/>.
		/// </summary>
		/// 
		private Lazy<ISecurityContext> _security;

		/// <summary>
		/// Gets the service node membership reference.
		/// </summary>
		/// 
		private Lazy<Task<ServiceMembership>> _membership;

		/// <summary>
		/// Gets the membership attachment for this service, 
		/// looking it up and registering it at the repository.
		/// </summary>
		/// 
		private async Task<ServiceMembership> ValidateMembership() {
			// The failure of a faulted lazy task is cached: until InvalidateMembership is called,
			// every later await rethrows the same exception.
			var repository = await Repository;
			// The default anchor is used, derived from the manifest, this user's name and the
			// "minter" group.
			var membership = await QueryServiceMembership() as ServiceMembership;

			// A missing or unsigned membership record is treated as fatal here, because QueryLast
			// returns the type's default when no valid attachment exists.
			if (membership == null) {
				throw new MembershipException(
					$"E5078-09: minter service membership certificate not found in {repository.Location.Quote()}.");
			}

			Trace(Verbose,
				$"M5078-08: VXCCS found membership certificate for {this.Security.UserName.Quote()}, " +
				$"registering at {repository.Location.Quote()} ...");

			var qm = new ManifestRequest {
				Action = "register",
				ContentType = "quasadex/gmc-4537-09",
				Content = membership.CertificateData,
			};

			var rm = await repository.Manifest(qm);

			Trace(Verbose,
				$"M5078-08: VXCCS group membership registered.");

			return membership;
		}

		public void InvalidateMembership() {
			 // A new Lazy replaces the old one, so the next await of Membership runs the lookup
			 // and registration again. Callers already awaiting the old task keep its result or
			 // fault.
			 _membership = new Lazy<Task<ServiceMembership>>(ValidateMembership);
		}

		private string GetContentTypeForAttachment(
			 ConsensusAttachment attachment) {

			// These content types must match the strings that the Query methods pass to QueryLast.
			// Otherwise records that were written can never be read back.
			if (attachment is AccountRegistration) {
				return "mibevia/account-registration";
			}
			else if (attachment is AccountState) {
				return "mibevia/account-state";
			}
			else if (attachment is CoinInFlight ||
						attachment is CoinReceipt) {
				return "mibevia/coin";
			}
			else if (attachment is ServiceMembership) {
				return "mibevia/service-group";
			}
			else {
				throw new ArgumentException(
					$"E5076-06: attachment content [{attachment}] was not supported.");
			}
		}

		private AttachmentSignature SignAttachment(
			 byte[] k, AttachParameters p, DateTime ts) {

			// A caller-provided ContentKey is kept. Otherwise the SHA-256 of the content is used,
			// and this key becomes part of the signed data.
			p.ContentKey = p.ContentKey ?? p.Content.ToSHA256();

			IAttachmentSigner _signer =
						new X509AttachmentSigner(Security.GetX509Certificate2());

			var _signerref = SignerReference;

			return new AttachmentSignatureFormatter(_signer)
				.ComputeSignature(_signerref,
					new AttachmentToBeSigned(k, p), ts);
		}

		/// <summary>
		/// Gets the <see cref="SignerReference"/> for this service.
		/// </summary>
		/// 
		private SignerReference ValidateSignerReference() {
			return new SignerReference {
				UserName = Security.UserName,
				KeyIdentifier = Security.KeyIdentifier
			};
		}

		/// <summary>
		/// Gets the <see cref="ISecurityContext"/> for this service.
		/// </summary>
		/// 
		private ISecurityContext ValidateSecurity() {
			// Only X509 credentials are accepted. Any other kind throws on the first access to
			// Security, and every signing and repository call depends on that access.
			switch (Credential) {
				case ICredentialX509 cx:
					return Protection.OpenCredential(cx.Certificate);
				default:
					throw new NotSupportedException(
					 $"E5076-08: VXCCS credential [{Credential}] was not supported.");
			}
		}

		/// <summary>
		/// Gets the <see cref="ICUBE4365Client"/> for this service.
		/// </summary>
		/// <returns></returns>
		/// 
		private async Task<ICUBE4365Client> ValidateRepository() {
			var request = new CubeHttpClient 
				{ Location = Location, Credential = Security };

			Trace(Verbose, $"M5062-16: VXCCS repository {Location.Quote()} connect ...");

			// The status call doubles as a connectivity check. Its failure faults the returned
			// task, and the cached repository task is replaced so that a later call retries.
			StatusResponse response;
			try {
				response = await request.Status();
			} catch {
				_repository = new Lazy<Task<ICUBE4365Client>>(ValidateRepository);
				throw;
			}

			// RepositoryStatus stays null until the first repository connection completes.
			RepositoryStatus = response;

			return request;
		}

		#endregion
	}
	/// <summary>
	/// Provides a network node that functions as membership authority.
	/// </summary>
	/// 
	public class MinterNetworkNode : MIBEVIA.Network.Abstract.ServiceNode<VxMinterService> {
		public override VxMinterService Service { get; }

		public MinterNetworkNode(
			 BRIVOTEC.Network.INetworkAdapter adapter,
			 string schemeuri, ICredential credential,
			 BRIVOTEC.Network.NetworkAddress address = null) : base(adapter, address) {

			Credential = credential;

			Service = new VxMinterService(
				 schemeuri, credential);
		}

		protected override MIBEVIA.Messages.ServiceStatusResponse GetServiceStatus() {
			var status = base.GetServiceStatus();

			status.Kind = MIBEVIA.Data.Network.ServiceKind.minter;
			status.Credential = Converters.SecurityConverter.GetCredentialData(Credential);

			return status;
		}

		protected override async Task<MIBEVIA.Messages.Abstract.ServiceResponse> Transact(
			 MIBEVIA.Messages.Abstract.ServiceRequest request) {

			MIBEVIA.Messages.Abstract.ServiceResponse response;

			switch (request) {
				case MIBEVIA.Messages.JoinRequest join:
					// Join, mint and melt are handled by the minter service. Every other request
					// type falls through to the base node.
					response = await Service.Join(join);
					break;
				case MIBEVIA.Messages.MintRequest mint:
					response = await Service.Mint(mint);
					break;
				case MIBEVIA.Messages.MeltRequest melt:
					response = await Service.Melt(melt);
					break;
				default:
					response = await base.Transact(request);
					break;
			}

			return response;
		}

	}
}
