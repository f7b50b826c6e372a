/*
 * Serves the CUBE repository host's request methods: attach, delete, get, head, manifest, query,
 * put, retain, status, pull and subscribe. Each public method follows the same frame. It validates
 * the call context and its arguments, checks the caller's permission through the dispatcher, and
 * then hands the work to the data-access layer (fcc.DA) or the local stream repository (fcc.LSR).
 * A finally block passes the request, response and any error to TraceCall. Failures are rethrown
 * with their stack trace kept. The exception is ATTACH, which turns each failed item into a Failed
 * result so that one bad item does not abort the batch.
 */
using DORLERIA.Security;
using Common;
using DRATAVEL;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Exceptions.Abstract;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.Services;
using DRATAVEL.Replication;
using DRATAVEL.SQL.Abstract;
using DRATAVEL.SQL;
using Security.Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DRATAVEL.Network
{
    /// <summary>Host implementation of the CUBE functions.</summary>

    public static class CUBEFunctionDriver
    {
        #region Diagnostic Controls

        /// <summary>
        /// Read on every access rather than cached, so turning the trace flag on or off takes
        /// effect on the next call.
        /// </summary>
        private static bool ShowIO { get => Common.ClassTrace.IsTraceEnabled(typeof(DRATAVELFunctionTraceFlag)); }

        private static bool ShowWarnings { get => Common.ClassTrace.IsTraceEnabled(typeof(DRATAVELWarningsTraceFlag)); }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Logs a call only when I/O tracing is on or there is an error. Successful calls are
        /// logged at DEBUG and failures at ERROR, with the method name, outcome, user name and
        /// error type in the header. Callers such as GET and PULL pass null as the response so that
        /// their payloads are not logged.
        /// </summary>
        public static void TraceCall(IFunctionCallContext fcc, string method, object request, object response, Exception error)
        {
            if (ShowIO || error != null)
            {
                // Pruning keeps only the significant exception before it is logged, so the header
                // shows its type name.
                error = error?.PruneToSignificant();

                Common.Log.Create(error == null ? LogSeverity.DEBUG : LogSeverity.ERROR)
                    .WithHeader("M4838-13: CUBE method {0,-12} {1,5} {2} {3}", method, error == null ? "OK" : "error", fcc.Ticket?.UserName, error?.GetType().Name.SQLIDQuote())
                    .WithFormattedData(request)
                    .WithFormattedData(response)
                    .WithExceptionData(error)
                    .Submit();
            }
        }

        /// <summary>
        /// Lets a call that did not throw still report failures. If there is no exception but there
        /// are error messages, the messages become an AggregateException with one inner exception
        /// each. For example, two failed attachments with messages "a" and "b" give an aggregate
        /// with two inner exceptions, so the trace is logged at ERROR. A real exception always
        /// takes precedence over the messages.
        /// </summary>
        static Exception ExtractError(Exception error, IEnumerable<string> othererrors = null)
        {
            if (error == null && othererrors != null && Enumerable.Any(othererrors))
            {
                error = new AggregateException(Enumerable.Select<string, Exception>(othererrors, new Func<string, Exception>((string e) => new Exception(e))));
            }

            return error;
        }

        #endregion

        #region Method Checks

        /// <summary>
        /// Turns a failed precondition into an ApplicationException, using a generic coded message
        /// when none is given.
        /// </summary>
        private static void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4509-22: CUBE function driver check failed.");
            }
        }

        /// <summary>
        /// The order matters: fcc is tested before its members are read, so a null context fails
        /// with its own message rather than a NullReferenceException.
        /// </summary>
        private static void CheckFCC(IFunctionCallContext fcc)
        {
            Check(fcc != null, "E4751-09: CUBE function call-context required.");
            Check(fcc.Ticket != null, "E4751-12: CUBE function ticket required.");
            Check(fcc.LSR != null, "E4751-13: CUBE function local stream repository required.");
        }

        /// <summary>
        /// A content key must be exactly 32 bytes, which is the length of a SHA-256 digest,
        /// matching how PUT and ATTACH derive keys.
        /// </summary>
        private static void CheckContentKey(byte[] argument)
        {
            if (argument == null || argument.Length != 32)
            {
                throw new ArgumentException("E4915-03: content-key malformed.");
            }
        }

        /// <summary>
        /// Delegates the decision to the dispatcher for the call's ticket. On denial it throws
        /// CubeAccessException, naming the level and the user.
        /// </summary>
        public static void CheckAccess(IFunctionCallContext fcc, PermissionLevel level)
        {
            if (!fcc.Dispatcher.CheckAccess(fcc.Ticket, level))
            {
                throw new CubeAccessException("E4914-04: CUBE host access [" + level + "] user " + fcc.Ticket.UserName.Quote() + " denied.");
            }
        }

        #endregion

        #region Command Methods

        /// <summary>
        /// Processes every attachment parameter against a single validated anchor key. Per-item
        /// failures are captured in the results, not thrown. Only context, parameter, access or
        /// anchor-key failures abort the whole call.
        /// </summary>
        public static AttachResponse Attach(IFunctionCallContext fcc, AttachRequest request)
        {
            AttachResponse response = null;
            Exception error = null;
            byte[] anchorkey;

            try
            {
                CheckFCC(fcc);

                // An empty parameter list is rejected, so the response always carries at least one
                // result.
                Check(request.Parameters != null && 0 < request.Parameters.Count, "E4267-08: CUBE method ATTACH parameters required.");

                CheckAccess(fcc, PermissionLevel.AttachmentWrite);

                // Attach all the contents.
                anchorkey = ValidateAnchorKey(request.AnchorKey);

                // The response echoes the validated anchor key back to the caller.
                response = new AttachResponse();
                response.AnchorKey = anchorkey;

                foreach (AttachParameters pobject in request.Parameters)
                {
                    // AttachOne catches its own exceptions, so the loop always continues to the
                    // next item.
                    AttachResult result = AttachOne(fcc, anchorkey, pobject);
                    response.WithResult(result);
                }

                // Synchronize the job manager.
                fcc.Dispatcher?.JobManager?.Synchronize();
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                // Collects the non-null error messages of failed results, so a batch with failed
                // items is traced as an error even though the method returns normally.
                error = ExtractError(error, response?.Results?.Select(r => r.ErrorMessage).OfType<string>());
                TraceCall(fcc, "ATTACH", request, response, error);
            }

            return response;
        }

        public static DeleteResponse Delete(IFunctionCallContext fcc, DeleteRequest request)
        {
            Exception error = null;
            DeleteResponse response = null;

            try
            {
                CheckFCC(fcc);

                CheckAccess(fcc, PermissionLevel.ContentWrite);

                // Deletion is done entirely by the data-access layer; this method adds only the
                // context and access checks.
                response = fcc.DA.Delete(request);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "DELETE", request, response, error);
            }

            return response;
        }

        /// <summary>
        /// Returns the stored stream for a content key. Ownership of the stream passes to the
        /// caller.
        /// </summary>
        public static Stream Get(IFunctionCallContext fcc, GetParameters request)
        {
            Stream response = null;
            Exception error = null;

            try
            {
                CheckFCC(fcc);

                // The key format is checked before access so that malformed requests fail fast
                // with a format error.
                CheckContentKey(request.ContentKey);

                CheckAccess(fcc, PermissionLevel.ContentRead);

                response = fcc.LSR.ReadFile(request.ContentKey);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                // Only the request is traced; the stream itself is never passed to the log.
                TraceCall(fcc, "GET", request, null, error);
            }

            return response;
        }

        public static HeadResponse Head(IFunctionCallContext fcc, HeadParameters request)
        {
            Exception error = null;
            HeadResponse response = null;

            try
            {
                CheckFCC(fcc);

                CheckContentKey(request.ContentKey);

                CheckAccess(fcc, PermissionLevel.ContentRead);

                response = new HeadResponse();
                // Exists reports whether the repository holds content for the key; the second
                // argument is passed as null.
                response.Exists = fcc.LSR.Head(request.ContentKey, null);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "HEAD", request, response, error);
            }

            return response;
        }

        /// <summary>
        /// Only the "register" action is accepted. Its content type selects the handler, and any
        /// other action or type throws ArgumentException. Unlike the other commands, no access
        /// level is checked here; any required check is left to the chosen handler.
        /// </summary>
        public static ManifestResponse Manifest(IFunctionCallContext fcc, ManifestRequest request)
        {
            Exception error = null;
            ManifestResponse response = null;

            try
            {
                CheckFCC(fcc);

                response = new ManifestResponse();

                switch (request.Action)
                {
                    case "register":
                        // Null, empty or whitespace-only content types all collapse to null and
                        // are rejected.
                        string contenttype = (string.IsNullOrWhiteSpace(request.ContentType) ? null : request.ContentType) ?? throw new ArgumentException("E4937-07: content-type required.");

                        switch (contenttype)
                        {
                            case "quasadex/gmc-4537-09":
                                // Group-certificate content produces no response content.
                                CUBEGroupManagement.RegisterGroupCertificate(fcc, request.Content);
                                break;

                            case "cube/acl-4937-05":
                                response.Content = RegisterAccessControl(fcc, request.Content);
                                // The content type is echoed back only when the access-control
                                // handler produced encoded output.
                                response.ContentType = response.Content == null ? null : contenttype;
                                break;

                            case "cube/topup-4959":
                                response.Content = CUBEVoucherFunction.Accept(fcc, request.Content);
                                break;

                            case "cube/certreq-4981":
                                // Certificate requests are recognized but always refused with
                                // NotImplementedException.
                                throw new NotImplementedException("R4981-09: repository certificate request not supported.");

                            case "cube/people-4981":
                                // Blocks on the asynchronous publisher handler until it finishes.
                                response.Content = CUBEPublisherFunction.Accept(fcc, request.Content).Result;
                                break;

                            default:
                                throw new ArgumentException("E4537-18: manifest content-type  " + contenttype.Quote() + " was not supported.");
                        }

                        break;

                    default:
                        throw new ArgumentException("E4537-17: manifest action " + request.Action.Quote() + " was not supported.");
                }
            }
            catch (Exception ex)
            {
                // The preserved exception is stored before rethrowing, so the trace in finally
                // logs the same object the caller receives.
                error = ex.PreserveStackTrace();
                throw error;
            }
            finally
            {
                TraceCall(fcc, "MANIFEST", request, response, error);
            }

            return response;
        }

        public static QueryResponse Query(IFunctionCallContext fcc, QueryRequest request)
        {
            Exception error = null;
            QueryResponse response = null;
            byte[] anchorkey;

            try
            {
                CheckFCC(fcc);

                CheckAccess(fcc, PermissionLevel.AttachmentRead);

                // Queries are scoped to one anchor, which must be a 32-byte key like in ATTACH.
                anchorkey = ValidateAnchorKey(request.AnchorKey);

                response = fcc.DA.Query(anchorkey, request.Parameters);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "QUERY", request, response, error);
            }

            return response;
        }

        /// <summary>
        /// Streams the upload into a temporary file while hashing it, so the content key is the
        /// SHA-256 of the bytes actually received. The file is then installed under that key, the
        /// insertion is recorded, and retention is applied. The temporary file is removed in
        /// finally on both success and failure.
        /// </summary>
        public static async Task<PutResponse> Put(IFunctionCallContext fcc, Stream input, PutParameters p)
        {
            string filename = null;
            PutResponse response = null;
            Exception error = null;

            try
            {
                CheckFCC(fcc);

                CheckAccess(fcc, PermissionLevel.ContentWrite);

                response = new PutResponse();

                filename = fcc.LSR.GetTemporaryFile();

                long contentlength;

                // The digest stream wraps the file stream, so every byte written to disk also
                // passes through the hash.
                using (FileStream fs = File.Open(filename, FileMode.Create))
                using (SHA256DigestWriteStream sdigest = new SHA256DigestWriteStream(fs))
                {
                    await input.CopyToAsync(sdigest);

                    // The digest and length are read inside the using block, while the digest
                    // stream is still open.
                    response.ContentKey = sdigest.GetDigest();

                    contentlength = sdigest.GetComputedLength();
                }

                // Retention already recorded for this content is fetched first, so the aggregator
                // can merge it with the requested retention under the caller's ticket.
                var existing = fcc.DA.RetentionControl(response.ContentKey, RetentionAction.Inquiry, null, RetentionKind.Content);
                // The aggregated set is materialized with ToArray before the file is installed, so
                // the loop below works on a fixed list.
                var applicable = RetentionAggregator.Aggregate(existing.Entries, p.Retention, fcc.Ticket, RetentionAction.Retain).ToArray();

                var installresult = await fcc.LSR.InstallFileAsync(response.ContentKey, filename);

                // Reports the local cache insertion with the computed length and the container URI
                // returned by the install.
                fcc.DA.ContentReport(response.ContentKey, ContentEventCode.LocalCacheInserted, contentlength, installresult.ContainerURI);

                foreach (RetentionParameters rp in applicable)
                {
                    // Each aggregated entry is applied as its own retention action with its policy
                    // name.
                    fcc.DA.RetentionControl(response.ContentKey, rp.ActionCode, rp.PolicyName, RetentionKind.Content);
                }

                response.ContentLength = contentlength;
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                // Tracing uses the put parameters rather than the input stream.
                TraceCall(fcc, "PUT", p, response, error);

                // The temporary file is deleted only if it still exists at its path after the
                // install step.
                if (filename != null && File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }

            return response;
        }

        public static RetentionResponse Retain(IFunctionCallContext fcc, RetentionRequest request)
        {
            Exception error = null;
            RetentionResponse response = null;

            try
            {
                CheckFCC(fcc);

                CheckAccess(fcc, PermissionLevel.ContentWrite);

                // Retention changes are made entirely by the data-access layer, under ContentWrite
                // access.
                response = fcc.DA.Retain(request);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "RETAIN", request, response, error);
            }

            return response;
        }

        /// <summary>
        /// Builds the status response from the data layer and appends server information. Each item
        /// is then enriched by its type: session access level, container path, services, owner and
        /// certificate. No context check runs first, and a missing ticket is reported as
        /// "anonymous".
        /// </summary>
        public static StatusResponse Status(IFunctionCallContext fcc, StatusRequest request)
        {
            bool admit = true;
            Exception error = null;
            StatusResponse response = null;

            try
            {
                response = fcc.DA.Status(request);
                response.UPN = fcc.Ticket?.UserName ?? "anonymous";

                // The server item is added before the loop, so the ServerStatus branch below also
                // fills in its container path.
                response.Items.Add(GetServerStatusInformation(fcc));

                foreach (object item in response.Items)
                {
                    if (item is SessionStatus session)
                    {
                        session.AuthenticationMethod = fcc.Ticket?.AuthenticationMethod;

                        // Full access is checked first, so a caller holding both All and
                        // ContentWrite is shown as Owner.
                        if (fcc.Dispatcher.CheckAccess(fcc.Ticket, PermissionLevel.All))
                        {
                            session.GeneralAccess = AccessPrivilege.Owner;
                        }
                        // the session row is the common name's; a grant is kept under the qualified name
                        else if (fcc.Dispatcher.CheckAccess(fcc.Ticket, PermissionLevel.ContentWrite))
                        {
                            session.GeneralAccess = AccessPrivilege.Write;
                        }
                    }
                    else if (item is ServerStatus server)
                    {
                        if (admit)
                            server.ContainerPath = fcc.LSR.PhysicalLocation;
                    }
                    else if (item is RepositoryStatus repo)
                    {
                        // Services are copied only when the dispatcher exposes a non-empty string
                        // sequence; otherwise the field keeps whatever the data layer set.
                        if (fcc.Dispatcher.Services is IEnumerable<string> ss && Enumerable.Any(ss))
                        {
                            repo.Services = ss.ToList();
                        }

                        repo.Owner = fcc.Dispatcher.Security?.UserName;
                    }
                    else if (item is RepositoryCertificateStatus rcs)
                    {
                        if (fcc.Dispatcher.Security is var sc && sc != null)
                        {
                            // Exports the host's certificate collection as a PKCS#7 blob.
                            rcs.Certificate = sc.GetX509CertificateCollection().Export(X509ContentType.Pkcs7);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "STATUS", request, response, error);
            }

            return response;
        }

        /// <summary>
        /// The replication records of the host between two times, read from its database for the
        /// puller (who needs full access).
        /// </summary>
        public static PullResult Pull(IFunctionCallContext fcc, PullParameters request)
        {
            Exception error = null;
            PullResult response = null;

            try
            {
                // Requires full access. No context check runs before it.
                CheckAccess(fcc, PermissionLevel.All);

                // Anchor is the default entity when the request names none.
                ReplicationEntityKind kind = ReplicationEntityKind.Anchor;
                // Parsing ignores case, so "anchor" and "Anchor" both match. An unknown name
                // throws before the read.
                Check(string.IsNullOrEmpty(request.Entity) || Enum.TryParse(request.Entity, true, out kind), "E4365-26: CUBE method PULL entity '" + request.Entity + "' not supported.");

                // NotBefore and NotAfter bound the read window. A NotAfter left at its default
                // means "up to now", and MaxCount is effectively unlimited.
                var rp = new ReplicationReadParameters
                {
                    RTSAfter = request.NotBefore,
                    RTSBefore = request.NotAfter == default(DateTime) ? DateTime.UtcNow : request.NotAfter,
                    MaxCount = int.MaxValue,
                    EntityKind = kind,
                };

                // Assumes the data-access object also exposes a connection factory; if it does
                // not, the cast throws InvalidCastException.
                var reader = new CUBE4456ReplicationReader(((IDatabaseConnectionSource)fcc.DA).ConnectionFactory);

                response = new PullResult { ReadResult = reader.ReplicationRead(rp) };
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "PULL", request, null, error);
            }

            return response;
        }

        public static SubscribeResponse Subscribe(IFunctionCallContext fcc, SubscribeRequest request)
        {
            Exception error = null;
            SubscribeResponse response = null;

            try
            {
                // Only AttachmentRead access is checked; subscription handling belongs to the
                // data-access layer.
                CheckAccess(fcc, PermissionLevel.AttachmentRead);

                response = fcc.DA.Subscribe(request);
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                TraceCall(fcc, "SUBSCRIBE", request, response, error);
            }

            return response;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reports the fixed product name, the version of this assembly, whether the server
        /// requires client certificates (only when a server is present), and a timestamp from the
        /// unique time source.
        /// </summary>
        private static ServerStatus GetServerStatusInformation(IFunctionCallContext fcc)
        {
            ServerStatus response = new ServerStatus();

            response.ProductName = "CUBE Repository Host 4265";
            response.SoftwareVersion = typeof(CUBEFunctionDriver).Assembly.GetName().Version.ToString();

            if (fcc.Dispatcher?.Server != null)
            {
                response.AcceptsClientCertificates = fcc.Dispatcher.Server.RequireClientCertificate;
            }

            response.Timestamp = UniqueTimeSource.GetUniqueTime();

            return response;
        }

        /// <summary>
        /// Validates and records one attachment and always returns a result. Any exception becomes
        /// a Failed result with an error code and message.
        /// </summary>
        private static AttachResult AttachOne(IFunctionCallContext fcc, byte[] anchorkey, AttachParameters p)
        {
            AttachResult result;

            try
            {
                SignatureStatus sstatus;

                // Without a key, the content must be inline and at most 512 bytes, and its SHA-256
                // becomes the key. When both are given, the key must equal the content's hash.
                if (p.ContentKey == null)
                {
                    Check(p.Content != null, "E4267-09: inline content required.");
                    Check(p.Content.Length <= 512, "E4509-21: inline content limit exceeded.");
                    p.ContentKey = p.Content.ToSHA256();
                }
                else if (p.Content is byte[] c)
                {
                    Check(ByteArrayComparer.CompareS(c.ToSHA256(), p.ContentKey) == 0, "E4757-16: CUBE function ATTACH content key mismatch.");
                }

                // A supplied signature is always verified, and a verification error is thrown to
                // the catch below. Unsigned writes are refused only for authenticated tickets.
                // Unsigned non-write actions, and all unauthenticated ones, pass with a null
                // status.
                if (p.Signature is AttachmentSignature signature)
                {
                    sstatus = new HostSignatureValidator()
                        .VerifyAttachmentSignature(fcc, anchorkey, p, signature);

                    if (sstatus.Error is Exception exception)
                    {
                        throw exception;
                    }
                }
                else if (fcc.Ticket.IsAuthenticated && p.ActionCode == AttachAction.Write)
                {
                    throw new CubeSignatureException("E4688-06: CUBE attachment signature required.");
                }
                else
                {
                    sstatus = null;
                }

                // The signature status, which may be null, is stored by the data layer along with
                // the attachment.
                result = fcc.DA.Attach(anchorkey, p, sstatus);
            }
            catch (Exception ex)
            {
                ex = ex.PruneToSignificant();

                // The warning is logged only when warning tracing is on, and includes the host
                // context when fcc.HC is set.
                if (ShowWarnings)
                {
                    Log.CreateWarning()
                        .WithHeader("W4689-08: CUBE repository ATTACH" + (fcc.HC != null ? (" [" + fcc.HC?.ToString() + "]") : "") + " error: " + ex.Message)
                        .WithExceptionData(ex)
                        .WithStackTrace()
                        .Submit();
                }

                result = new AttachResult();
                result.Disposition = AttachDisposition.Failed;
                // CubeException subclasses carry their own status code; all other exceptions map
                // to Unspecified.
                result.ErrorCode = ex is CubeException cex ? cex.Code : ErrorStatusCode.Unspecified;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the key unchanged when it is exactly 32 bytes. A null or different-length key
        /// throws.
        /// </summary>
        private static byte[] ValidateAnchorKey(byte[] key)
        {
            Check(32 == key?.Length, "E4609-44: CUBE anchor-key missing or malformed.");

            return key;
        }

        /// <summary>
        /// Requires full access, applies the parsed access-control records through the data layer,
        /// and returns the results encoded as bytes.
        /// </summary>
        private static byte[] RegisterAccessControl(IFunctionCallContext fcc, byte[] content)
        {
            Exception error = null;
            AccessControlParser parser = null;
            AccessControlResult[] output = null;
            byte[] aclbytes = null;

            try
            {
                CheckAccess(fcc, PermissionLevel.All);

                parser = new AccessControlParser().WithSource(content);
                output = fcc.DA.Manifest(parser.Records);

                aclbytes = AccessControlFormatter.Encode(output);
                // Cached access is invalidated only after the records are applied, once for each
                // distinct user named in them, so later checks see the new grants.
                fcc.Dispatcher.InvalidateAccess(parser.Records.Select(r => r.UserName).Distinct().ToArray());
            }
            catch (Exception ex)
            {
                error = ex;
                throw ex.PreserveStackTrace();
            }
            finally
            {
                // The outcome is always logged, INFO on success and CRITICAL on failure. If the
                // parser or data-layer call failed, the records or output may be missing from the
                // entry.
                Log.Create(error == null ? LogSeverity.INFO : LogSeverity.CRITICAL)
                    .WithHeader("M4937-11: CUBE access-control request from " + fcc.Ticket.UserName.Quote() + (error == null ? " successful" : " failed") + ":")
                    .WithFormattedData(parser?.Records)
                    .WithFormattedData(output)
                    .Submit();
            }

            return aclbytes;
        }

        #endregion    
    }
}
