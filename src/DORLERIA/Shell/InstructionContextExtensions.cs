/*
 * Resolves manifests, files and repositories for shell instructions, and turns status,
 * publication, collection, user, message and change records into fixed-width text that is written
 * through ic.Print. Most printers emit one line per record, made of a message code followed by
 * pipe-separated columns; composite-format alignment pads each column, and an alignment such as
 * {0,-30} pads but never cuts. Some printers also dump a record with ToDebugString when a flag is
 * set. PrintSearchResult and PrintMessages are async because they await a cache or trust lookup
 * for each item in turn. The monitor form of PrintRepositoryStatus decodes certificates through
 * TryParseCertificate and queries the trust collection. PrintChangeSet walks a change tree by
 * recursion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using Communication.Client.WebSocket.MIF;
using DRATAVEL.Data;
using Common;
using Security.Context;

namespace DORLERIA.Shell
{
    public static class InstructionContextExtensions
    {
        /// <summary>
        /// Builds a two-segment cache path, "~" followed by the base32 content key, and returns
        /// whatever the manifest cache gives back; callers such as PrintSearchResult test
        /// mentry?.Manifest before using it.
        /// </summary>
        public static async Task<IManifestEntry> GetManifestEntry(this IInstructionContext ic, PublicationManifestHeader ph)
        {
            var spath = new []{"~", ph.ContentKey.ToBase32()};
            var mentry = await ic.Collections.ManifestCache.GetEntry(spath);

            return mentry;
        }

        /// <summary>
        /// The projector is chosen by pathspec.IsLocal and receives PathString. A call that passes
        /// only the pathspec opens an existing file read-only, and the caller must dispose the
        /// returned stream.
        /// </summary>
        public static Stream OpenFile(this IInstructionContext ic, PathSpecModel pathspec, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read)
        {
            var projector = ic.GetProjector(pathspec.IsLocal);

            return projector.OpenFile(pathspec.PathString, mode, access);
        }

        /// <summary>
        /// Returns every repository the RepositoryManager singleton knows; the context is not
        /// consulted, so the result is the same for every caller.
        /// </summary>
        public static IEnumerable<IRepositoryLocator> GetSearchRepositories(this IInstructionContext ic)
        {
            var rlist = RepositoryManager.Instance.GetRepositories();

            return rlist;
        }

        public static IEnumerable<IRepositoryLocator> GetDefaultRepositories(this IInstructionContext ic)
        {
            // Wrapping the single default repository in an array and filtering it with OfType
            // drops a null, so the list holds either zero or one locator.
            var rlist = new []{ic.GetRepository()}.OfType<IRepositoryLocator>().ToList(); // poor man's compact

            return rlist;
        }

        /// <summary>
        /// A non-empty explicit list is returned unchanged. A null or empty list falls back to the
        /// context's repository, with required passed through. The result is never null: it becomes
        /// an empty array when there is no default.
        /// </summary>
        public static IEnumerable<IRepositoryLocator> GetRepositories(this IInstructionContext ic, IEnumerable<IRepositoryLocator> repositories, bool required = false)
        {
            IEnumerable<IRepositoryLocator> rlist;

            // The "?.Any() == true" test treats a null list the same as an empty one.
            if (repositories?.Any() == true)
            {
                rlist = repositories;
            }
            else
            {
                var repo = ic.GetRepository(required:required);

                if (repo != null)
                    rlist = new [] { repo };
                else
                    rlist = new IRepositoryLocator[] {};
            }

            return rlist;
        }

        /// <summary>
        /// The first column packs the flags: "*" means connected and current, "x" means connected
        /// but not current, "o" means not connected, and "$" or a blank follows for
        /// client-certificate acceptance. For example, a connected current server that accepts
        /// certificates prints "(*$)". When there is no current repository, cur?.Location is null.
        /// </summary>
        public static void PrintRepositoryStatus(this IInstructionContext ic, IEnumerable<RepositorySessionStatus> sessions)
        {
            var cur = ic.GetRepository();

            // One line for each session, then its status (session, storage, repository, server).
            foreach (var status in sessions)
            {
                bool s;
                var sb = new StringBuilder();

                s = status.Location == cur?.Location;

                sb.Append("D4831-08: (");
                sb.Append(status.IsConnected ? (s ?"*":"x"):"o");
                sb.Append(status.AcceptsClientCertificates ? "$":" ");
                sb.Append(") ");
                // PadRight(30) pads shorter host names but does not shorten longer ones, so a long
                // name pushes the later columns to the right.
                sb.Append(status.HostName.PadRight(30));
                sb.AppendFormat("|{0,-12}", status.ServerVersion);
                sb.Append("|"+status.DisplayName);

                ic.Print(sb.ToString(), Common.LogSeverity.unspecified);
                ic.Print(status.ToDebugString(), Common.LogSeverity.unspecified);
            }
        }

        /// <summary>
        /// Same flag block as the session variant, plus the numeric manifest status, then display
        /// name (36), general access (8) and user name. With showmanifest set and a session host
        /// name present, it also prints the session dump, certificate details and chain, and the
        /// trusted repository manifest.
        /// </summary>
        public static void PrintRepositoryStatus(this IInstructionContext ic, IEnumerable<RepositoryMonitorStatus> slist, bool showmanifest = false)
        {
            var cur = ic.GetRepository();

            foreach (var mstatus in slist)
            {
                bool s;
                var sb = new StringBuilder();
                // A monitor record without a session gets a default-constructed status, so the
                // flag and column reads below still have an object to read, and the HostName test
                // further down decides whether details are printed.
                var status = mstatus.Session ?? new RepositorySessionStatus();
                
                // "Current" is decided by the monitor record's Location, not by the session's.
                s = mstatus.Location == cur?.Location;

                sb.Append("D4807-02: (");
                sb.Append(status.IsConnected ? (s ?"*":"x"):"o");
                sb.Append(status.AcceptsClientCertificates ? "$":" ");
                // The cast prints the enum's numeric value rather than its name, keeping the flag
                // block one token wide for single-digit values.
                sb.Append((int)mstatus.ManifestStatus);
                sb.Append(") ");
                sb.Append(mstatus.HostName.PadRight(30));
                sb.AppendFormat("|{0,-12}", status.ServerVersion);
                sb.AppendFormat("|{0,-36}", mstatus.DisplayName);
                sb.AppendFormat("|{0,-8}", status.GeneralAccess);
                sb.AppendFormat("|{0}", status.UserName);

                ic.Print(sb.ToString(), Common.LogSeverity.unspecified);

                if (showmanifest &&
                    status.HostName != null)
                {
                    ic.Print(status.ToDebugString(), Common.LogSeverity.unspecified);

                    // TryParseCertificate yields null for absent or unreadable bytes, so a bad
                    // certificate only skips the block below.
                    var cert = ic.TryParseCertificate(status.Certificate);
                    X509Certificate2Collection certificates;
                    X509Certificate2 certificate;

                    // The assignments inside the condition run only after cert is known non-null,
                    // and the details print only when both the chain and the leaf certificate are
                    // available.
                    if (cert != null &&
                        (certificates = cert.GetX509CertificateCollection())!= null &&
                        (certificate = cert.GetX509Certificate2()) != null)
                    {
                        // An anonymous object groups the certificate fields so that ToDebugString
                        // can render them as a single record.
                        ic.Print(
                            new
                                {
                                    Name = cert.UserName,
                                    Subject = certificate.Subject,
                                    Serial = certificate.SerialNumber,
                                    Digest = certificate.GetCertHashString(),
                                    Algorithm = certificate.GetKeyAlgorithm(),
                                    Trusted = cert.IsTrustedName
                                }.ToDebugString(),
                            LogSeverity.unspecified);

                        ic.Print("D5072-23: repository certificate chain:", LogSeverity.unspecified);
                        ic.Print(cert.GetX509CertificateCollection().ToDebugString(), Common.LogSeverity.unspecified);
                    }

                    // The method is synchronous, so .Result blocks until the trust lookup by
                    // repository location completes.
                    var entry = ic.Collections.Trust.Lookup(status.Location, TrustRelation.Repository).Result;
                    IPublicationManifest manifest;

                    if (entry?.Manifest != null)
                    {
                        manifest = entry.Manifest;

                        ic.Print("D5072-24: repository manifest:", LogSeverity.unspecified);
                        ic.Print(manifest.ToDebugString(), Common.LogSeverity.unspecified);
                    }
                }
            }
        }

        /// <summary>
        /// One line per setting: location left-aligned in 50, W or R, search priority right-aligned
        /// in 5, and search features as hexadecimal right-aligned in 5 (26 prints as "   1A"). The
        /// storage key column is empty when StorageKey is null.
        /// </summary>
        public static void PrintRepositorySettings(this IInstructionContext ic, IEnumerable<RepositorySettings> settings)
        {
            foreach (var rcfg in settings)
            {
                var sb = new StringBuilder();

                sb.Append("D4981-08: ");
                sb.AppendFormat("{0,-50}", rcfg.Location);
                sb.AppendFormat("|{0}", rcfg.CanWrite ? "W" : "R");
                sb.AppendFormat("|{0,5}", rcfg.SearchPriority);
                sb.AppendFormat("|{0,5:X}", rcfg.SearchFeatures);
                sb.AppendFormat("|{0}", rcfg.StorageKey?.To7String());
                ic.Print(sb.ToString());
            }
        }

        /// <summary>
        /// A null input returns null without logging. Any exception from
        /// ic.Certificates.LoadCertificate is logged as a warning and also yields null, so every
        /// caller has to test the result for null.
        /// </summary>
        static ISecurityContext TryParseCertificate(this IInstructionContext ic, byte[] encoded)
        {
            ISecurityContext certificate = null;

            if (encoded != null)
            {
                try
                {
                    using (var s = new MemoryStream(encoded))
                    {
                        certificate = ic.Certificates.LoadCertificate(s);
                    }
                }
                catch (Exception exception)
                {
                    Log.CreateWarning().WithHeader("E5014-05: certificate loading failed: "+exception.Message).WithExceptionData(exception).Submit();
                }
            }

            return certificate;
        }
        
        /// <summary>
        /// Top-level results are printed without a prefix. Each announcement then gets a heading
        /// line and its own results indented four spaces. A null Notifications list prints nothing
        /// extra.
        /// </summary>
        public static void PrintPublicationResults(this IInstructionContext ic, PublicationResultCollection prcol)
        {
            PrintPublicationResults(ic, prcol.Results);

            foreach (var ar in prcol.Notifications ?? Enumerable.Empty<AnnouncementResult>())
            {
                ic.Print($"  D5104-12: announcement {ar.PublicationIdentifier.Quote()} result:");

                PrintPublicationResults(ic, ar.Results, prefix:"    ");
            }
        }

        public static void PrintPublicationResults(this IInstructionContext ic, IEnumerable<PublicationResult> prlist, string prefix = null)
        {
            // The prefix becomes part of the format string itself, so it must not contain braces.
            prefix = prefix ?? string.Empty;

            foreach (var pr in prlist)
            {
                // Each result line shows content key, content type and index. Each binding line
                // shows the disposition padded to 17, the time in "u" format (yyyy-MM-dd
                // HH:mm:ssZ), and the repository URI combined with the anchor key. Bindings must
                // be non-null, while null Signatures are treated as empty.
                ic.Print(string.Format(prefix+"D4523-01: {0}|{1}|{2}", pr.ContentKey.To20String(), pr.ContentType, pr.Index));

                foreach (var pb in pr.Bindings)
                {
                    ic.Print(string.Format(prefix+"D4523-02: {0}|{1}|{2}",
                        pb.Disposition.ToString().PadRight(17),
                        pb.PublicationTime.ToString("u"),
                        UriConverter.Combine(pb.RepositoryURI, pb.AnchorKey.To20String())));
                }

                foreach (var ps in pr.Signatures ?? new List<PublicationSignature>())
                {
                    // The extra space before the code sets signature lines one column deeper than
                    // binding lines.
                    ic.Print(string.Format(prefix+" D4523-03: {0}|{1}",ps.Disposition, ps.UserName));
                }
            }
        }

        /// <summary>
        /// Collects a header line, one line per reference and one line per history event into a
        /// single block. The block goes out in one Print call, so its lines stay together.
        /// </summary>
        public static void PrintPublicationRecord(this IInstructionContext ic, PublicationStatusRecord psr)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"D5105-03: {psr.ManifestKind,-24}|{psr.ModifiedTime:yyyy-MM-dd HH:mm}|{psr.PublicationIdentifier}");

            foreach (var p in psr.References)
            {
                sb.AppendLine($"D5105-04: {p.Relation,-24}|{p.PublicationIdentifier}");
            }

            foreach (var h in psr.History)
            {
                sb.AppendLine($"D5105-05: {h.EventKind,-24}|{h.EventTime:yyyy-MM-dd HH:mm}|{h.Actor}");
            }

            ic.Print(sb.ToString());
        }

        /// <summary>
        /// Headers are resolved one at a time, awaiting each cache lookup. A header whose manifest
        /// is not cached prints nothing. The signer column shows the first signature's user name,
        /// or stays empty when there are no signatures.
        /// </summary>
        public static async Task PrintSearchResult(this IInstructionContext ic, PublicationSearchResult sresult, bool extended = false)
        {
            IPublicationManifest manifest = null;
            
            foreach (var header in sresult.Manifests)
            {
                var mentry = await ic.GetManifestEntry(header);

                if (mentry?.Manifest != null)
                {
                    manifest = mentry.Manifest;
                    
                    var signername = header.Signatures.Select(s => s.UserName).FirstOrDefault();

                    ic.Print(string.Format("  D4523-09: {0,-20}|{1}|{2}|{3}|{4,-30}|{5,-30}|{6}",
                            manifest.Template,
                            header.ContentKey.To7String(),
                            header.PublicationKey?.To7String(),
                            header.PublicationTime.ToString("yyyy-MM-dd HH:mm"),
                            manifest.DisplayName,
                            signername,
                            header.Record.RepositoryLocation));

                    if (extended)
                    {
                        ic.Print(manifest.ToDebugString());
                    }
                }

                manifest = null;
            }
        }
        
        /// <summary>
        /// Seven one-character flags come first; the last one is always W or R and never blank. For
        /// example, a local, writable application collection with no other flags prints "AL    W".
        /// After the flags come the ID (right-aligned in 5), state (10), file name (40) and
        /// collection URI (36).
        /// </summary>
        public static void PrintCollectionStatus(this IInstructionContext ic, IEnumerable<CollectionMountStatus> slist)
        {
            foreach (var status in slist)
            {
                ic.Print(string.Format("  |{0}{1}{2}{3}{4}{5}{6}|{7,5}|{8,-10}|{9,-40}|{10,-36}",
                    status.IsApplication ? "A" : " ",
                    status.IsLocal ? "L" : " ",
                    status.HasManifest ? "M" : " ",
                    status.IsReplicated ? "R" : " ",
                    status.IsPersistent ? "P" : " ",
                    status.IsHidden ? "H" : " ",
                    status.IsWritable ? "W" : "R",
                    status.ID,
                    status.State,
                    status.FileName,
                    status.CollectionURI));
            }
        }
        
        /// <summary>
        /// mtab is enumerated twice: once by Count for the header line, and again by the loop.
        /// </summary>
        public static void PrintMountTable(this IInstructionContext ic, IEnumerable<MountTableRecord> mtab)
        {
            var sb = new StringBuilder();
            
            sb.AppendLine("D4940-01: mount table listing "+mtab.Count()+" record(s):");

            foreach (var status in mtab)
            {
                string cid;
                string path = "(unspecified)";
                
                cid = status.CollectionURI;
                // Cuts the URI to its first 30 characters so it fits the column; a 45-character
                // URI keeps characters 0 to 29, and a shorter one is left as is and padded by the
                // format.
                cid = (30 < cid.Length) ? cid.Substring(0, 30) : cid;

                // Blocked, mounting and mounted records show their mount path. Failed records show
                // their error message. Any other state keeps "(unspecified)". The value is then
                // cut to 30 characters, like the URI.
                switch (status.MountState)
                {
                    case MountState.Blocked:
                    case MountState.Mounting:
                    case MountState.Mounted:
                        path = status.MountPath;
                        break;
                    case MountState.Failed:
                        path = status.ErrorMessage;
                        break;
                    default:
                        break;
                }
                
                path = (30 < path.Length) ? path.Substring(0, 30) : path;
                
                sb.AppendFormat("D4939-02: {0,-30}|{1,-10}|{2,-12}|{3,-30}|{4}", 
                    cid, 
                    status.MountMode, 
                    status.MountState,
                    path,
                    status.Repositories?.ToSeparatorList());
                
                sb.AppendLine();
            }
            
            ic.Print(sb.ToString());
        }

        /// <summary>
        /// The publication count prints blank when the list is null. Each collection line is
        /// followed by its publisher lines, and a null list is passed on as empty.
        /// </summary>
        public static void PrintReplicationStatus(this IInstructionContext ic, IEnumerable<CollectionReplicationStatus> rlist)
        {
            foreach (var status in rlist)
            {
                ic.Print(string.Format("  D4522-05: {0}|{1}", status.Publications?.Count, status.CollectionURI));

                ic.PrintPublisherStatus(status.Publications ?? Enumerable.Empty<CollectionPublisherStatus>());
            }
        }

        /// <summary>
        /// "·" marks an enabled publisher and "-" a disabled one. Both timestamps print to the
        /// second.
        /// </summary>
        public static void PrintPublisherStatus(this IInstructionContext ic, IEnumerable<CollectionPublisherStatus> publications)
        {
            foreach (var status in publications)
            {
                ic.Print(string.Format("  D4522-06: {0}|{1,-10}|{2}|{3}|{4}",
                    status.IsEnabled ? "·" : "-",
                    status.State,
                    status.LastReplicatedRTS.ToString("yyyy-MM-dd HH:mm:ss"),
                    status.LastReceivedAT.ToString("yyyy-MM-dd HH:mm:ss"),
                    status.RepositoryURI));
            }
        }

        /// <summary>
        /// The two flags are "$" for a private key and "@" for the default user. For example, a
        /// user with a key who is not the default shows "$-". A null display name prints
        /// "(unavailable)". The certificate dump needs both showcertificate and a credential. The
        /// manifest dump needs showmanifest and a trusted entry whose manifest is non-null, which
        /// the "is { } m" pattern checks.
        /// </summary>
        public static void PrintUserStatus(this IInstructionContext ic, IEnumerable<UserStatus> slist, bool showmanifest = false, bool showcertificate = false)
        {
            foreach (var status in slist)
            {
                ISecurityContext credential;
                var flags = (status.HasPrivateKey ? "$" : "-") + (status.IsDefault ? "@" : "-");

                ic.Print(string.Format("  |{0}|{1,-30}|{2}|{3}",
                    flags,
                    status.DisplayName ?? "(unavailable)",
                    status.KeyIdentifier?.To20String(),
                    status.UserName));
                
                if (showcertificate &&
                    (credential = status.Credential) != null)
                {
                    ic.Print(credential.ToDebugString());
                }

                IPublicationManifest manifest;

                if (showmanifest &&
                    ic.Collections.Trust.TryLookup(status.UserName)?.Manifest is { } m)
                {
                    manifest = m;

                    ic.Print(manifest.ToDebugString());
                }
            }
        }

        /// <summary>
        /// For each message, it awaits the manifest search entry and then the signer's trust entry.
        /// A failed signer lookup is logged as a warning and treated as a missing manifest, so one
        /// bad signer does not stop the listing.
        /// </summary>
        public static async Task PrintMessages(this IInstructionContext ic, MessageResultCollection mcol, bool showmanifest = false)
        {
            foreach (var mresult in mcol.Messages)
            {
                var senderupn = mresult.SignerUserName;
                var mentry = await ic.Collections.ManifestCache.GetSearchEntry(mresult.ContentKey);
                IManifestEntry uentry;
                
                try
                {
                    uentry = await ic.Collections.Trust.Lookup(senderupn, TrustRelation.User);
                }
                catch (Exception exception)
                {
                    exception = exception.PruneToSignificant();
                    Log.CreateWarning().WithHeader($"W4531-03: signer {senderupn.Quote()} lookup failed [{exception.GetType().Name}]: {exception.Message}").WithData(exception).Submit();
                    uentry = null;
                }

                // mentry is dereferenced without a null check, which relies on GetSearchEntry
                // always returning an entry. A user manifest published without a display name
                // ("publish -u" without -d) names the sender by its UPN.
                var umanifest = uentry?.Manifest;
                // Sender column fallback order: the user manifest's display name, then its
                // publication identifier, then a placeholder naming the UPN when no manifest was
                // found.
                ic.Print(string.Format("  |{0}|{1,8}|{2,-30}|{3}",
                    mresult.ContentKey.To7String(),
                    mresult.PublicationKey?.To7String(),
                    mentry.Manifest?.DisplayName,
                    umanifest == null ? $"(user {senderupn.Quote()} manifest unavailable)" : umanifest.DisplayName ?? umanifest.PublicationIdentifier));

                if (showmanifest &&
                    mentry.Manifest != null)
                {
                    ic.Print(mentry.Manifest.ToDebugString());
                }

                uentry = null;
            }
        }

        /// <summary>
        /// Starts the recursive walk at depth 0, so top-level names are not indented.
        /// </summary>
        public static void PrintChangeSet(this IInstructionContext ic, ChangeSet cset)
        {
            PrintChangeContainer(ic, cset, 0);
        }

        /// <summary>
        /// Each element prints its name indented by one space per depth level, its kind, and its
        /// file size right-aligned in 10. The size is blank unless the content is an IStreamContent
        /// with a size. The 40-character name column includes the indentation, so an element two
        /// containers deep starts with two spaces.
        /// </summary>
        static void PrintChangeContainer(IInstructionContext ic, IChangeContainer c, int depth)
        {
            var p = new string(' ', depth);
            
            foreach (var change in c.Elements)
            {
                var scontent = change.Content as IStreamContent;

                ic.Print(string.Format("{0,-40}|{1,-10}|{2,10}|{3}", 
                    p + change.Name,
                    change.Kind,
                    scontent?.FileSize?.ToString() ?? "",
                    change.R.Author));

                // The container element is itself passed down as the IChangeContainer, and its
                // children print one level deeper.
                if (change.Kind.IsContainer())
                {
                    PrintChangeContainer(ic, change, depth + 1);
                }
            }
        }

        /// <summary>
        /// A heading line is followed by one line per pooled client, showing the disposition
        /// left-aligned in 10 and the location.
        /// </summary>
        public static void PrintWebSocketClientMD(this IInstructionContext ic, IEnumerable<WebSocketClientMD> enumerable)
        {
            ic.Print("  D4557-03: web-socket pool status:");

            foreach (var client in enumerable)
            {
                ic.Print($"  D4557-04: {client.Disposition,-10}|{client.Location}");
            }
        }

        /// <summary>
        /// A heading line is followed by one line per lock entry, showing only the locked path.
        /// </summary>
        public static void PrintLockEntries(this IInstructionContext ic, IEnumerable<ILockEntry> entries)
        {
            ic.Print("  D4609-31: workspace lock status:");

            foreach (var lockEntry in entries)
            {
                ic.Print($"  D4609-32: {lockEntry.Path}");
            }
        }

        /// <summary>
        /// The heading names the actor. Each policy line shows the key in 7-string form, the active
        /// bytes right-aligned in 10, and the storage group.
        /// </summary>
        public static void PrintPolicies(this IInstructionContext ic, ISecurityContext actor, IEnumerable<RetentionPolicyStatus> policies)
        {
            ic.Print("  D4740-01: user " + actor.UserName.Quote() + " policy listing:");

            foreach (var policyStatus in policies)
            {
                ic.Print($"  D4740-02:{policyStatus.PolicyKey.To7String()}|{policyStatus.BytesActive,10}|{policyStatus.StorageGroup}");
            }
        }
    }
}
