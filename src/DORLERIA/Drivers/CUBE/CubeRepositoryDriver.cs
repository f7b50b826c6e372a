/*
 * Adapts a CUBE client to the repository, publication, subscription and retention interfaces the
 * rest of the program uses. Stream reads go through the shared local stream cache: the async Get
 * downloads from the client only when the cache lacks the key, installs the download, then reads
 * the cached copy. The synchronous Get, Head and Put block on the corresponding tasks. Write
 * validates anchors, converts and signs the attachment, attaches it to all anchors concurrently
 * and flattens the responses into bindings. GetStatus folds typed status items into one session
 * status and records failures in the result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

using DRATAVEL;
using DRATAVEL.Data;

using Common;

using DORLERIA.Security;

namespace DORLERIA.Drivers.CUBE
{
	public class CubeRepositoryDriver :
		Abstract.CubeDriverBase,
		IStreamRepository,
		Repositories.IRepositoryConnectivity,
		Repositories.IStreamRepositoryAsync,
		Repositories.IRepositoryStatusInquiry,
		Security.ISubscriptionService,
		Publications.IPublicationService,
		Repositories.IRetentionControl
	{
		/// <summary>
		/// Resolved from the repository manager singleton on every access; the async Get uses it as
		/// a read-through cache keyed by stream key.
		/// </summary>
		protected Streams.Abstract.ILocalStreamRepository LSR => Repositories.RepositoryManager.Instance.LocalStreamCache;

		/// <summary>
		/// The construction trace shows "anonymous" when no security context was configured.
		/// </summary>
		public CubeRepositoryDriver(Repositories.RepositoryDriverParameters parameters) : base(parameters)
		{
			Trace(
				Verbose,
				"M4367-12: DORLERIA driver [" + this + "] (" + Location.Quote() + ", " + (Security == null ? "anonymous" : "[" + Security+"]") + ")",
				Log.GetStackTrace()
			);
		}

		/// <summary>
		/// Throws ArgumentException for a null list, an empty list or any null element, so Write
		/// fails before any conversion, signing or network call.
		/// </summary>
		private byte[][] ValidateAnchors(List<byte[]> anchors)
		{
			if (anchors == null || anchors.Count == 0 || anchors.Any(e => e == null))
			{
				throw new ArgumentException("E4384-04: CUBE publication anchors required.");
			}
			return anchors.ToArray();
		}

		/// <summary>
		/// Hands out the underlying client only for the ICUBE4365Client type; every other type is
		/// answered by the base class.
		/// </summary>
		public override object GetService(Type stype)
		{
			return
				stype == typeof(ICUBE4365Client) ? Client :
				base.GetService(stype);
		}

		/// <summary>
		/// Blocks on a status call with a null request, so any connection failure surfaces here as
		/// an exception from Wait.
		/// </summary>
		public void CheckConnectivity()
		{
			Client.Status(null).Wait();
		}

		/// <summary>
		/// The constructor of the result parses Location as a URI before the try block, so Location
		/// must be absolute. Failures of the status call itself are pruned, logged and returned in
		/// Error, so callers must check Error rather than catch.
		/// </summary>
		public async Task<Repositories.Data.RepositorySessionStatus> GetStatus(IEnumerable<string> actions = null)
		{
			Repositories.Data.RepositorySessionStatus result = new Repositories.Data.RepositorySessionStatus()
			{
				Implementation = "U4508-02:Unspecified",
				Location = Location,
				HostName = new Uri(Location).Host,
			};

			DRATAVEL.Data.StatusRequest request = new DRATAVEL.Data.StatusRequest()
			{
				Actions = actions?.ToList()
			};
			DRATAVEL.Data.StatusResponse response;

			try
			{
				Trace(Verbose, "M4429-03: CUBE repository STATUS request ...", request.ToDebugString());

				response = await Client.Status(request);

				Trace(Verbose, "M4429-03: CUBE repository STATUS response:", response.ToDebugString());

				// IsConnected is set only after the call returns; on the failure path it keeps its
				// default value.
				result.IsConnected = true;
				result.UserName = response.UPN;

				// Items are dispatched by runtime type, and a later item of the same type
				// overwrites the fields set by an earlier one.
				foreach (object item in response.Items)
				{
					if (item is DRATAVEL.Data.SessionStatus session)
					{
						result.ActiveQuota = session.ActiveQuota;
						result.AssertedQuota = session.AssertedQuota;
						result.SessionIdentifier = session.SessionIdentifier;
						result.AuthenticationMethod = session.AuthenticationMethod;
						result.GeneralAccess = session.GeneralAccess.ToString();
						result.BSPurchased = session.BSPurchased;
						result.BSUsed = session.BSUsed;
					}
					else if (item is DRATAVEL.Data.StorageStatus storage)
					{
						result.StorageKey = storage.StorageKey;
						result.DisplayName = storage.StorageName;
					}
					else if (item is DRATAVEL.Data.RepositoryStatus rstatus)
					{
						result.Owner = rstatus.Owner;
						result.RepositoryServices = rstatus.Services?.ToList();
						// On a mismatch between the normalized reported location and the
						// configured one, a warning is logged and the configured Location stays in
						// the result.
						string location = Validation.RepositoryUriValidator.NormalizeRepositoryURI(rstatus.Location);
						if (location != Location)
						{
							Warning(true,
								"W4515-14: repository " + Location.Quote() + " location mismatch, using given.",
								new bw<string, string>(Location, location).ToDebugString()
							);
							result.Location = Location;
						}
					}
					else if (item is DRATAVEL.Data.RepositoryCertificateStatus certificate)
					{
						// Only the "RepositoryOwner" certificate is kept; certificates with any
						// other purpose are dropped without a warning.
						if (certificate.Purpose == "RepositoryOwner")
						{
							result.Certificate = certificate.Certificate;
						}
						else // unknown purpose
						{
						}
					}
					else if (item is DRATAVEL.Data.ServerStatus serverstatus)
					{
						result.Implementation = serverstatus.ProductName;
						result.ServerVersion = serverstatus.SoftwareVersion;
						result.AcceptsClientCertificates = serverstatus.AcceptsClientCertificates;
						result.ServerTimestamp = serverstatus.Timestamp;
					}
					else if (item is DRATAVEL.Data.NodeStatus nodestatus)
					{
						// cluster node signatures are ignored
					}
					else
					{
						// Unrecognised item types are reported but do not fail the status call.
						Warning(true, "W4503-16: CUBE status response item [" + item + "] was not used.");
					}
				}
			}
			catch (Exception ex)
			{
				ex = ex.PruneToSignificant();
				Warning(ShowWarnings,
					"W4515-15: CUBE repository " + Location.Quote() + " STATUS failed:",
					this.Security?.ToDebugString(), ex
				);
				result.Error = ex;
			}

			return result;
		}

		/// <summary>
		/// Evaluated on each access, so toggling the trace flag takes effect on the next stream
		/// operation.
		/// </summary>
		private bool ShowIO => Common.ClassTrace.IsTraceEnabled(typeof(Diagnostics.DORLERIARepositoryIODriverTraceFlag));

		/// <summary>
		/// Casts to the async interface so the synchronous call gets the same cache behaviour.
		/// Blocking on Result wraps failures in an AggregateException.
		/// </summary>
		public Stream Get(byte[] streamkey, object parameter = null)
		{
			return ((Repositories.IStreamRepositoryAsync)this).Get(streamkey, parameter).Result;
		}

		public bool Head(byte[] digest, object parameter = null)
		{
			return Client.Head(digest, parameter).Result;
		}

		public byte[] Put(Stream stream, object parameter = null)
		{
			// The parameter is converted into retention parameters, as in the async Put.
			return Client.Put(stream, ConvertPutParameters(parameter)).Result;
		}

		/// <summary>
		/// Example: for a key missing from the cache, the stream is downloaded, installed into the
		/// cache and disposed, and the cached file is returned. For a cached key, no network call
		/// is made.
		/// </summary>
		async Task<Stream> Repositories.IStreamRepositoryAsync.Get(byte[] streamkey, object parameters)
		{
			Exception error = null;
			try
			{
				if (!LSR.Head(streamkey))
				{
					Trace(Verbose,
						"M4375-06: CUBE method GET stream " + streamkey.To20String() + " " +
							Location.Quote() + " ..."
					);
					using (Stream source = await Client.Get(streamkey))
					{
						await LSR.InstallStreamAsync(source);
					}
				}
				return LSR.ReadFile(streamkey);
			}
			catch (Exception ex)
			{
				// The pruned exception is stored in error before rethrowing so the finally block
				// can report it.
				throw (error = ex.PruneToSignificant()).PreserveStackTrace();
			}
			finally
			{
				// A success is traced at Debug only when I/O tracing is on. A failure is traced at
				// Warning when either I/O tracing or warnings are enabled.
				Trace(
					ShowIO || (error != null && ShowWarnings),
					error == null ? LogSeverity.Debug : LogSeverity.Warning,
					"W5130-01: CUBE method GET stream " + streamkey.To20String() + " from " + Location.Quote() +
						(error != null ? " failed [" + error.GetType().Name + "]" : " successful") + ":",
					error
				);
			}
		}

		async Task<IEnumerable<byte[]>> Repositories.IStreamRepositoryAsync.Head(IEnumerable<byte[]> streamkeys)
		{
			return await Client.Head(streamkeys);
		}

		/// <summary>
		/// A null parameter sends null PutParameters. A RepositoryRetentionParameters sends one
		/// retention entry. Any other type throws ArgumentException before the upload starts.
		/// </summary>
		async Task<byte[]> Repositories.IStreamRepositoryAsync.Put(Stream source, object p)
		{
			PutParameters pp = ConvertPutParameters(p);
			byte[] result = await Client.Put(source, pp);
			return result;
		}

		/// <summary>
		/// A null argument.Retention is filtered out by ConvertRetentionParameterList, giving an
		/// empty retention list. Each anchor receives its own Clone of the parameters because
		/// AttachOne writes the signature into its argument and only computes one when none is set.
		/// Without the clone, the first anchor's signature would be reused for the rest.
		/// </summary>
		public async Task<Publications.Data.PublicationResult> Write(Repositories.Data.PublicationWriteParameters argument, object attachmentsigner = null)
		{
			byte[][] anchors = ValidateAnchors(argument.Anchors);
			AttachParameters parameters = new Converters.ParameterConverter().ConvertAttachParameters(argument);
			parameters.Retention = ConvertRetentionParameterList(new[] { argument.Retention });

			global::Security.Context.ISecurityContext signer = ValidateAttachmentSigner(attachmentsigner);
			// The attaches run concurrently. If any one throws, awaiting WhenAll throws and no
			// PublicationResult is built.
			Task<AttachResponse>[] tasks = anchors.Select(async a => await AttachOne(a, parameters.Clone(), signer)).ToArray();
			AttachResponse[] responses = await Task.WhenAll(tasks);

			Publications.Data.PublicationResult result = new Publications.Data.PublicationResult()
			{
				ContentKey = parameters.ContentKey,
				ContentType = parameters.ContentType,
				Index = parameters.Index,
				Bindings = responses.SelectMany(BuildAttachBinding).ToList()
			};

			return result;
		}

		public Publications.IPublicationEnumerator Read(Repositories.Data.PublicationReadParameters argument, Security.ICertificateResolver resolver)
		{
			// After falls back to default(DateTime) when the argument gives no start time.
			CubePublicationReader result = new CubePublicationReader(this, resolver, argument.AnchorKey, argument.ContentType)
			{
				After = argument?.After ?? default(DateTime),
				Forward = argument.Forward
			};
			return result;
		}

		/// <summary>
		/// Ensures the missing-resolver warning is logged at most once per driver instance.
		/// </summary>
		private bool _wasresolvermissing = false;

		/// <summary>
		/// Without a resolver, the disposition is Unvalidated and the method returns false. With
		/// one, the disposition is Valid or Rejected according to the synchronous overload. Any
		/// exception, such as the wrong OriginalData type or a failed certificate lookup, sets
		/// Failed and Error. The method returns true only for Valid; a null result throws before
		/// the try block.
		/// </summary>
		public async Task<bool> ValidateSignature
		(
			Publications.Data.PublicationSignature result,
			Security.ICertificateResolver resolver
		)
		{
			bool signaturevalid = false;
			global::Security.Context.ISecurityContext signercontext;

			if (result == null) throw new ArgumentNullException(nameof(result));

			try
			{
				object obj = result.OriginalData;
				if (!(obj is Data.CubeSignatureData sigdat))
				{
					throw new ArgumentException("E4918-16: expected [CubeSignatureData], got [" + result?.OriginalData + "].");
				}
				if (resolver == null)
				{
					result.Disposition = Publications.SignatureDisposition.Unvalidated;
					if (!_wasresolvermissing)
					{
						_wasresolvermissing = true;
						Warning(Verbose, "W4510-37: CUBE certificate resolver unavailable.", Log.GetStackTrace());
					}
				}
				else
				{
					signercontext = await LookupCertificate(resolver, result.UserName);
					signaturevalid = ValidateSignature(sigdat, signercontext);
					result.Disposition = signaturevalid ?
						Publications.SignatureDisposition.Valid :
						Publications.SignatureDisposition.Rejected;
				}
			}
			catch (Exception ex)
			{
				result.Disposition = Publications.SignatureDisposition.Failed;
				result.Error = ex;
				Log.CreateWarning().WithHeader(
					"W4510-03: CUBE signature validation error: " + ex.PruneToSignificant().Message
				).WithExceptionData(ex).Submit();
			}

			return signaturevalid;
		}

		/// <summary>
		/// A direct mapping: the manifest action, content type and content are sent, and the
		/// disposition and content come back unchanged.
		/// </summary>
		async Task<Security.Data.SubscriptionResult> Security.ISubscriptionService.RegisterManifest
		(
			Security.Data.SubscriptionParameters parameters
		)
		{
			ManifestRequest request = new ManifestRequest()
			{
				Action = parameters.Action,
				ContentType = parameters.ContentType,
				Content = parameters.Content
			};
			ManifestResponse response = await Client.Manifest(request);

			Security.Data.SubscriptionResult result = new Security.Data.SubscriptionResult()
			{
				Disposition = response.Disposition,
				Content = response.Content
			};

			return result;
		}

		Task<Repositories.Data.RetentionPolicyInfo> Repositories.IRetentionControl.GetPolicyInfo(string storagegroup)
		{
			throw new NotSupportedException();
		}
		
		/// <summary>
		/// Sends one listing request naming the policy, then flattens the stream infos of every
		/// result.
		/// </summary>
		async Task<Repositories.Data.RetentionStreamCollection> Repositories.IRetentionControl.GetStreamInfos(string policykey)
		{
			var q = new RetentionRequest() { Action = RetentionAction.StreamListing };
			q.Parameters = new List<RetentionParameters>();
			q.Parameters.Add(new RetentionParameters() { PolicyName = policykey });
			RetentionResponse r = await Client.Retain(q);
			var result = ConvertRetentionStreamCollection(r.Results);
			return result;
		}
		
		/// <summary>
		/// The storage group is sent as the policy name, and the keys are enumerated once into the
		/// affected set.
		/// </summary>
		async Task Repositories.IRetentionControl.Unretain(string storagegroup, IEnumerable<byte[]> keys)
		{
			var q = new RetentionRequest() { Action = RetentionAction.Unretain };
			q.Parameters = new List<RetentionParameters>();
			q.Parameters.Add(new RetentionParameters() { PolicyName = storagegroup });
			q.Affected = new StreamKeySet();
			q.Affected.StreamKeys = keys.ToList();
			RetentionResponse r = await Client.Retain(q);
		}

		/// <summary>
		/// A null argument falls back to the driver's own security context, an ISecurityContext is
		/// used as given, and anything else throws NotSupportedException.
		/// </summary>
		private global::Security.Context.ISecurityContext ValidateAttachmentSigner(object argument)
		{
			return  argument == null ? this.Security :
					argument is global::Security.Context.ISecurityContext asc ? asc :
					throw new NotSupportedException("E4838-04: attachment signer [" + argument + "] was not supported.");
		}

		/// <summary>
		/// The resolver receives this repository's locator and security context. A lookup without a
		/// security context becomes CertificateUnresolvedException, which ValidateSignature turns
		/// into a Failed disposition.
		/// </summary>
		private async Task<global::Security.Context.ISecurityContext> LookupCertificate(Security.ICertificateResolver resolver, string username)
		{
			var clp = new Security.Data.CertificateLookupParameters();
			clp.Affected = Repositories.RepositoryManager.Instance.GetRepositoryLocator(this.Location);
			clp.Security = this.Security;
			var rlookup = await resolver.Lookup(username, clp);
			return 
				rlookup.Security ?? 
				throw new Exceptions.CertificateUnresolvedException(
					"E4510-30: certificate " + 
						username.Quote() + 
						" lookup failed using [" + resolver + "].")
				;
		}

		/// <summary>
		/// Inserted and Updated map to Attached, Deleted maps to Detached, and NotFound and Failed
		/// map to Failed. Any other value maps to Unspecified.
		/// </summary>
		private Publications.Data.PublicationBindingDisposition ConvertAttachDisposition
		(
			AttachDisposition disposition
		)
		{
			return
				disposition == AttachDisposition.Inserted ||
				disposition == AttachDisposition.Updated ? Publications.Data.PublicationBindingDisposition.Attached :
					disposition == AttachDisposition.Deleted ? Publications.Data.PublicationBindingDisposition.Detached :
					disposition == AttachDisposition.NotFound ||
					disposition == AttachDisposition.Failed ? Publications.Data.PublicationBindingDisposition.Failed :
					Publications.Data.PublicationBindingDisposition.Unspecified;
		}

		private PutParameters ConvertPutParameters(object p)
		{
			return p == null ? null :
				   p is Repositories.Data.RepositoryRetentionParameters rrp ? new PutParameters() { Retention = ConvertRetentionParameterList(rrp) } :
				   throw new ArgumentException("E5051-06: CUBE method PUT parameter [" + p + "] was not supported.");
		}

		/// <summary>
		/// OfType drops null entries, so new[] { null } produces an empty list rather than a null
		/// dereference.
		/// </summary>
		private List<RetentionParameters> ConvertRetentionParameterList(params Repositories.Data.RepositoryRetentionParameters[] rrp)
		{
			return rrp.OfType<Repositories.Data.RepositoryRetentionParameters>().Select(ConvertRetentionParameters).ToList();
		}

		private RetentionParameters ConvertRetentionParameters(Repositories.Data.RepositoryRetentionParameters rrp)
		{
			return new RetentionParameters()
			{
				PolicyName = rrp.PolicyName
			};
		}

		/// <summary>
		/// Results whose StreamInfos is null are skipped by OfType; the rest are concatenated in
		/// response order.
		/// </summary>
		private Repositories.Data.RetentionStreamCollection ConvertRetentionStreamCollection(List<RetentionResult> results)
		{
			Repositories.Data.RetentionStreamCollection result = new Repositories.Data.RetentionStreamCollection()
			{
				StreamInfos = results.Select(s => s.StreamInfos).OfType<IEnumerable<RetentionStreamStatus>>().SelectMany(c => c).Select(ConvertRetentionStreamStatus).ToList()
			};
			return result;
		}

		private Repositories.Data.RetentionStreamInfo ConvertRetentionStreamStatus(RetentionStreamStatus argument)
		{
			Repositories.Data.RetentionStreamInfo result = new Repositories.Data.RetentionStreamInfo
			{
				StreamKey = argument.StreamKey,
				FileSize = argument.FileSize,
				IsMetadata = 1 == argument.ItemKind
			};
			return result;
		}

		/// <summary>
		/// As an iterator, the body runs only when enumerated, so the missing-content exception is
		/// deferred until then. A null AttachmentIndex becomes ".", and ContentKey is the SHA-256
		/// of the content bytes.
		/// </summary>
		private IEnumerable<AttachParameters> BuildAttachParameters(Repositories.Data.PublicationWriteParameters argument)
		{
			var inserted = new AttachParameters
			{
				ActionCode = AttachAction.Attach,
				Index = argument.AttachmentIndex ?? "."
			};


			if (argument.Content is byte[] bytes)
			{
				inserted.ContentType = argument.ContentType;
				inserted.Content = bytes;
			}
			else throw new ArgumentException("E4447-07: attachment content required.");

			BuildAccessControl(inserted, argument.Readers, AccessPrivilege.Read);
			BuildAccessControl(inserted, argument.Writers, AccessPrivilege.Write);
			BuildAccessControl(inserted, argument.Owners, AccessPrivilege.Owner);

			inserted.ContentKey = inserted.Content?.ToSHA256();

			yield return inserted;
		}

		/// <summary>
		/// names must not be null, because Select on a null list throws.
		/// </summary>
		private void BuildAccessControl(AttachParameters inserted, List<string> names, AccessPrivilege privilege)
		{
			inserted.AccessControl = new AttachmentAccessControl
			{
				Entries = names.Select(n => new AccessControlEntry { Privilege = privilege, UserName = n }).ToList()
			};
		}

		/// <summary>
		/// Yields one binding per AttachResult, each carrying the response's anchor key and this
		/// driver's Location; an empty Results list yields none.
		/// </summary>
		private IEnumerable<Publications.Data.PublicationBinding> BuildAttachBinding(AttachResponse response)
		{
			foreach (AttachResult ares in response.Results)
			{
				var result = new Publications.Data.PublicationBinding()
				{
					AnchorKey = response.AnchorKey,
					PublicationTime = ares.UpdateTime,
					RepositoryURI = Location,
					Disposition = ConvertAttachDisposition(ares.Disposition),
					ErrorMessage = ares.ErrorMessage
				};

				yield return result;
			}
		}

		/// <summary>
		/// A signature already present on the parameters is sent unchanged. Otherwise the signer
		/// computes one over the anchor key and the parameters, and the attachment is sent as a
		/// one-element array.
		/// </summary>
		private async Task<AttachResponse> AttachOne(byte[] anchorkey, AttachParameters insert, global::Security.Context.ISecurityContext signer)
		{
			if (insert.Signature == null)
			{
				insert.Signature =
					signer.ComputeAttachmentSignature(anchorkey, insert);
			}
			AttachResponse response = await Client.Attach(anchorkey, new[] { insert });
			return response;
		}
	}
}
