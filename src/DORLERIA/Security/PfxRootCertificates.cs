/*
 * Keeps a set of trusted root certificates grouped by subject name and answers requests through a
 * state machine driven by queued events. The first lookup or a Reload moves the object from
 * Initial to Loading, which starts LoadMaps on a background task. That task registers the embedded
 * resources and the *.cer files of TrustedRootsDirectory, then queues LoadingCompletedEvent to
 * reach Ready, or ErrorEvent to reach Failed. Requests that arrive during Loading wait in
 * _waiters; they are requeued on Ready or completed with the load error on Failed. The synchronous
 * public methods queue an event and return the Result its handler sets, while Reload and
 * SetTrustedRoot return the event's Task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Common;
using Common.Collections;
using Common.Stateful;

using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Security.Abstract;

namespace DORLERIA.Security
{
    /// <summary>
    ///   埋め込みリソースの証明書と <c>TrustedRootsDirectory/*.cer</c> ファイルを読み込んで、
    ///   信頼できるルート証明書として管理するクラス。
    /// </summary>
    public class PfxRootCertificates : StatefulObject, ICertificateTrustManager
    {
        #region static

        /// <summary>
        /// Created on first access to Instance, so the configured directory is read at that point;
        /// the load itself starts only with the first request.
        /// </summary>
        private static readonly Lazy<PfxRootCertificates> _instance
            = new Lazy<PfxRootCertificates>(() => new PfxRootCertificates(DORLERIAConfiguration.TrustedRootsDirectory));

        #endregion

        #region classes

        private class Loading : StateBase {}

        private class Ready : StateBase {}

        /// <summary>
        /// Holds the load error that every waiting request receives; later reads and reloads in
        /// this state throw instead of answering.
        /// </summary>
        private class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) {Error = error;}
        }

        private class LoadingCompletedEvent : EventBase {}

        private class RootGetEvent : WaitableEventTaskBase<X500DistinguishedName, X509Certificate2[]>
        {
            public RootGetEvent(X500DistinguishedName parameters) : base(parameters) {}
        }

        private class RootIsTrustedEvent : WaitableEventTaskBase<X509Certificate2, bool>
        {
            public RootIsTrustedEvent(X509Certificate2 parameters) : base(parameters) {}
        }

        private class RootListEvent : WaitableEventTaskBase<X509Certificate2[]>
        {
            public RootListEvent() {}
        }

        private class ReloadEvent : WaitableEventTaskBase<int>
        {
            public ReloadEvent() {}
            /// <summary>
            /// Set before the event enters _waiters, so when it is requeued on Ready, ProcessReload
            /// completes it instead of starting another load.
            /// </summary>
            public bool WasQueued;
        }

        private class SetTrustedRootEvent : WaitableEventTaskBase<X509Certificate2, int>
        {
            public SetTrustedRootEvent(X509Certificate2 parameters) : base(parameters) {}
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) {Error = error;}
        }

        /// <summary>
        /// Collects every distinct certificate seen for one subject name, keyed by hash so that a
        /// certificate loaded from two sources is kept once, and caches the subset that is
        /// currently within its validity period.
        /// </summary>
        private class CertificateEntry
        {
            private Lazy<X509Certificate2[]>                  _active;
            /// <summary>
            /// A byte-array comparer is supplied because the default comparison for byte[] keys is
            /// by reference, which would never match a freshly computed hash.
            /// </summary>
            private Dictionary<byte[], X509Certificate2>      _reported;
            private OrderedSet<string>                        _filenames;

            public CertificateEntry(X500DistinguishedName subjectdn)
            {
                _reported = new Dictionary<byte[],X509Certificate2>(new ByteArrayComparer());
                _filenames = new OrderedSet<string>();
                Invalidate();
            }

            public X509Certificate2[] ActiveCertificates => _active.Value;

            /// <summary>
            /// Replaces the cache with a fresh Lazy, so the next read of ActiveCertificates
            /// rebuilds the array through Validate.
            /// </summary>
            private void Invalidate()
            {
                _active = new Lazy<X509Certificate2[]>(Validate);
            }

            /// <summary>
            /// The validity check uses the clock at the moment the array is built, and that array
            /// is reused until the next successful add. Results are ordered by NotAfter, latest
            /// first, so with two valid certificates the one that expires later is at index 0.
            /// </summary>
            private X509Certificate2[] Validate()
            {
                return _reported.Values
                                .Where(IsCertificateActive)
                                .OrderByDescending(c => c.NotAfter)
                                .ToArray()
                                ;
            }

            public bool AddCertificate(X509Certificate2 c,
                                       string filename)
            {
                bool ret;

                byte[] hash = c.GetCertHash();
                // A hash that is already present leaves both the entry and its cache untouched and
                // returns false, so registering the same certificate again, as a reload does, has
                // no effect.
                if (!_reported.ContainsKey(hash))
                {
                    _reported.Add(hash, c);
                    _filenames.Add(filename);
                    Invalidate();
                    ret = true;
                }
                else
                {
                    ret = false;
                }
                return ret;
            }

            public bool Contains(X509Certificate2 c)
            {
                // Matches by hash string against the active set only, so a copy in _reported that
                // is expired or not yet valid gives false.
                return ActiveCertificates.Any(e => e.GetCertHashString() == c.GetCertHashString());
            }
        }

        #endregion

        #region properties

        public ICertificateCache Cache { get; }

        public static PfxRootCertificates Instance => _instance.Value;

        public IEnumerable<X509Certificate2> RootCertificates => GetRootCertificates();

        public string TrustedRootsDirectory { get; }

        #endregion

        #region ctors

        public PfxRootCertificates(string directory)
        {
            // The comparer passed here decides which subject names share one entry.
            _map = new Dictionary<X500DistinguishedName, CertificateEntry>(new DistinguishedNameComparer());
            _waiters = new WaitableEventQueue<WaitableEvent>();

            TrustedRootsDirectory = directory ?? throw new ArgumentNullException(nameof(directory));
            Cache = new PfxCertificateCache(null);

            // Each event type has exactly one handler. Map reads and writes happen only in these
            // handlers and in the load task.
            AddHandler<RootGetEvent>(ProcessRootGet);
            AddHandler<RootIsTrustedEvent>(ProcessRootIsTrusted);
            AddHandler<LoadingCompletedEvent>(ProcessLoadingCompleted);
            AddHandler<SetTrustedRootEvent>(ProcessSetTrustedRoot);
            AddHandler<RootListEvent>(ProcessRootList);
            AddHandler<ReloadEvent>(ProcessReload);
            AddHandler<ErrorEvent>(ProcessError);
        }

        #endregion

        #region StatefulObject members

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIARootCertificateVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIARootCertificateEventsTraceFlag));
        
        /// <summary>
        /// Entering Loading starts LoadMaps on a separate task, so the load does not run inside the
        /// event handler. Entering Ready requeues every held request so that its handler runs again
        /// against the loaded map. Entering Failed completes the held requests with the load error
        /// through DeferredCompletionWorker.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Loading)
            {
                Task.Factory.StartNew(LoadMaps);
            }
            else if (State is Ready)
            {
                _waiters.Requeue(e => QueueEvent(e));
            }
            else if (State is Failed failed)
            {
                DeferredCompletionWorker.Instance.QueueWork(() => _waiters.Complete(failed.Error, null));
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// SubjectDN をキーとしたマップ。
        /// </summary>
        private readonly Dictionary<X500DistinguishedName, CertificateEntry> _map;
        /// <summary>
        /// マップの初期化中に受け付けたイベントの待ち行列。
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent>                   _waiters;

        /// <summary>
        /// Only a Loading object can become Ready; a completion that arrives in any other state is
        /// reported as unhandled.
        /// </summary>
        private void ProcessLoadingCompleted(LoadingCompletedEvent e)
        {
            if (State is Loading)
            {
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// The first error wins: a second ErrorEvent arriving in Failed keeps the original error.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Failed))
            {
                SetState(new Failed(e.Error));
            }
        }

        /// <summary>
        /// This is the pattern shared by the read handlers: Initial starts loading, Loading holds
        /// the event, Ready answers it, and any other state fails it. A held event is left
        /// incomplete here because the later state change finishes it; every other path, exceptions
        /// included, completes it exactly once at the end.
        /// </summary>
        private void ProcessRootGet(RootGetEvent e)
        {
            bool  queued = false;
            Exception  error  = null;

            try
            {
                // ロードのキックオフは State 遷移で行う。
                if (State is Initial)
                {
                    SetState(new Loading());
                }

                if (State is Loading)
                {
                    // queued records whether _waiters took the event. If Enqueue returns false,
                    // the event is completed below with no result.
                    queued = _waiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    e.Result = SearchBySubjectDN(e.Parameters);
                }
                else
                {
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State?.ToString()}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }
        }

        private void ProcessRootIsTrusted(RootIsTrustedEvent e)
        {
            bool   queued = false;
            Exception error    = null;
            X509Certificate2 c = e.Parameters;

            try
            {
                // ロードのキックオフは State 遷移で行う。
                if (State is Initial)
                {
                    SetState(new Loading());
                }

                if (State is Loading)
                {
                    queued = _waiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    // GetEntry creates an empty entry for an unknown subject, so a certificate
                    // accepted from the platform store is kept in the map for later checks.
                    CertificateEntry entry = GetEntry(c.SubjectName);
                    e.Result = entry.Contains(c);
                    // When the certificate is not among the active ones, a self-signed certificate
                    // found in the current-user or machine Root store is still trusted.
                    // AddCertificate returns false if the same hash is already stored but not
                    // active; the result is true either way.
                    if (!e.Result)
                    {
                        if (IsRootTrustedByPlatform(c))
                        {
                            entry.AddCertificate(c, "(certificate-store)");
                            e.Result = true;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State?.ToString()}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }
        }

        private void ProcessRootList(RootListEvent e)
        {
            bool queued  = false;
            Exception error   = null;

            try
            {
                // ロードのキックオフは State 遷移で行う。
                if (State is Initial)
                {
                    SetState(new Loading());
                }

                if (State is Loading)
                {
                    queued = _waiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    // Flattens the active certificates of every entry; an entry with none
                    // contributes nothing.
                    e.Result    = _map.Values.SelectMany(j => j.ActiveCertificates).ToArray();
                }
                else
                {
                    throw new InvalidOperationException($"E4993-06: cannot read in state [{State?.ToString()}].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// A first-time reload from Initial or Ready moves to Loading, which starts a new load.
        /// Entries already in _map are kept and identical certificates are skipped by hash, so a
        /// reload only adds certificates. From Loading it simply waits for the running load; from
        /// Failed it throws.
        /// </summary>
        private void ProcessReload(ReloadEvent e)
        {
            bool queued  = false;
            Exception error   = null;

            try
            {
                // A requeued reload, with WasQueued set, skips this block and completes without
                // error once the load has reached Ready.
                if (!e.WasQueued)
                {
                    if (State is Initial)
                    {
                        SetState(new Loading());
                    }
                    else if (State is Ready)
                    {
                        SetState(new Loading());
                    }

                    if (State is Loading)
                    {
                        e.WasQueued = true;
                        queued = _waiters.Enqueue(e);
                    }
                    else
                    {
                        throw new InvalidOperationException($"E5001-11: cannot reload in state [{State?.ToString()}].");
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// 信頼できるルート CA を（一時的に）登録する
        /// </summary>
        private void ProcessSetTrustedRoot(SetTrustedRootEvent e)
        {
            // Unlike lookups this does not start loading; while a load runs it is held until Ready,
            // otherwise the certificate goes straight into the map and lasts only for the life of
            // this object.
            bool queued = false;
            Exception error = null;

            try
            {
                if (State is Loading)
                {
                    queued = _waiters.Enqueue(e);
                }
                else
                {
                    RegisterCertificate(e.Parameters, "(custom)");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!queued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// The returned Task finishes when the load this reload waits on reaches Ready, or faults
        /// with the load error on Failed.
        /// </summary>
        public Task Reload() => QueueEvent(new ReloadEvent()).Task; 

        public Task SetTrustedRoot(X509Certificate2 cert) => QueueEvent(new SetTrustedRootEvent(cert)).Task; 

        public IEnumerable<X509Certificate2> TryGetRootCertificate(X500DistinguishedName issuername)
        {
            // An issuer with no entry yields an empty array, not null; entries that exist but hold
            // no active certificate also give an empty array.
            return QueueEvent(new RootGetEvent(issuername)).WaitAndValidate().Result;
        }

        /// <summary>
        /// <paramref name="cert"/> が信頼できるルート証明書かを判定。
        /// </summary>
        public bool IsRootCertificate(X509Certificate2 cert)
        {
            return QueueEvent(new RootIsTrustedEvent(cert)).WaitAndValidate().Result;
        }

        public IEnumerable<X509Certificate2> GetRootCertificates()
        {
            return QueueEvent(new RootListEvent()).WaitAndValidate().Result;
        }

        #region certificate validation

        /// <summary>
        /// Only self-signed certificates qualify. The current-user Root store is checked before the
        /// machine one, and a store that cannot be opened counts as not containing the certificate.
        /// </summary>
        public static bool IsRootTrustedByPlatform(X509Certificate2 cert)
        {
            if (cert == null) throw new ArgumentNullException(nameof(cert));

            if (!IsSelfSigned(cert)) return false;
            if (IsInStore(cert, System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser)) return true;
            if (IsInStore(cert, System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine)) return true;
            return false;
        }

        private static bool IsSelfSigned(X509Certificate2 cert)
        {
            // Compares the encoded subject and issuer names byte for byte; the signature is not
            // examined.
            return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        private static bool IsInStore(X509Certificate2 cert, StoreName name, StoreLocation location)
        {
            bool ret;

            using (X509Store store = new X509Store(name,location))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly);

                    ret = store.Certificates
                               .OfType<X509Certificate2>()
                               .Any(c => c.Thumbprint?.Equals(cert.Thumbprint,StringComparison.OrdinalIgnoreCase)??false)
                               ;
                }
                catch
                {
                    ret = false;
                }
            }
            return ret;
        }

        #endregion

        #region maps

        /// <summary>
        /// Creates and stores an empty entry on first use of a subject name, so callers never
        /// receive null.
        /// </summary>
        private CertificateEntry GetEntry(X500DistinguishedName dn)
        {
            CertificateEntry entry;

            if (!_map.TryGetValue(dn,out entry))
            {
                entry = new CertificateEntry(dn);
                _map.Add(dn,entry);
                Trace(Verbose,$"M4993-10: certificate {dn.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} entry created.");
            }

            return entry;
        }

        #endregion
        #region Loading

        /// <summary>
        /// Embedded resources are registered before directory files, so a file whose hash matches a
        /// resource is not recorded a second time. LoadCertificateMap queues LoadingCompletedEvent
        /// itself.
        /// </summary>
        private void LoadMaps()
        {
            try
            {
                LoadEmbeddedMap();
                LoadCertificateMap();
            }
            catch (Exception error)
            {
                // The failure reaches the state machine as ErrorEvent, which moves the object to
                // Failed.
                error = error.PruneToSignificant();
                Warning(true,$"E5003-06: certificate trust loading failed:{error.Message}",error);
                QueueEvent(new ErrorEvent(error));
            }
        }

        private void LoadEmbeddedMap()
        {
            List<string> certs = new List<string>();

            certs.Add("cube256-root-ca-production.cer");
            certs.Add("cube256-root-ca-development.cer");
            certs.Add("gdrootclass2.cer");

            foreach (string cert in certs)
            {
                // A missing resource throws (E2046-02); the catch skips that resource with a
                // warning and loading goes on.
                try
                {
                    using (Stream strm = GetType().Assembly.GetResourceStream(cert))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        strm.CopyTo(memory);
                        // The whole resource is copied into memory because the certificate is
                        // built from a byte array.
                        X509Certificate2 c = new X509Certificate2(memory.ToArray());
                        RegisterCertificate(c,$"resource:{cert}");
                    }
                }
                catch (Exception error)
                {
                    Warning(Verbose,$"W5001-15: certificate resource {cert.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not loaded:",error);
                }
            }
        }

        /// <summary>
        /// 指定ディレクトリから *.cer ファイルをロードしマップを生成する。
        /// </summary>
        private void LoadCertificateMap()
        {
            try
            {
                string dir = TrustedRootsDirectory;

                // A missing directory is created so that later runs have a place for *.cer files;
                // an empty directory still ends in Ready.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    Trace(Verbose,$"M4993-09: directory {dir.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} created.");
                }

                Trace(Verbose,$"M5001-13: searching directory {dir.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...");
                foreach (string filename in Directory.GetFiles(dir,"*.cer"))
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(filename);
                        X509Certificate2 cert = new X509Certificate2(data);

                        RegisterCertificate(cert,filename);
                    }
                    catch (Exception error)
                    {
                        Warning(Verbose,$"W4993-08: certificate file {filename.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not loaded:",error);
                    }
                }
                // Queued only after every file has been tried, because unreadable files are
                // skipped with a warning and do not stop the load.
                QueueEvent(new LoadingCompletedEvent());
            }
            catch (Exception error)
            {
                // Directory-level errors, such as failing to create or list the directory, end in
                // ErrorEvent and Failed instead of Ready.
                QueueEvent(new ErrorEvent(error));
            }
        }

        /// <summary>
        /// Files the certificate under its own subject name, and writes the trace only when its
        /// hash is new for that entry.
        /// </summary>
        private void RegisterCertificate(X509Certificate2 certificate,
                                         string filename)
        {
            bool added = GetEntry(certificate.SubjectName).AddCertificate(certificate,filename);
            if (added)
            {
                Trace(Verbose,$"M5001-10: certificate {certificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ({certificate.GetCertHashString()}) inserted.",filename);
            }
        }

        /// <summary>
        /// 指定 DN をサブジェクトに持つ有効な証明書を返す。
        /// </summary>
        private X509Certificate2[] SearchBySubjectDN(X500DistinguishedName argument)
        {
            X509Certificate2[] ret;
            CertificateEntry entry;

            // A subject seen only through a lookup still has an empty entry here, so it returns an
            // empty array without the warning.
            if (_map.TryGetValue(argument,out entry))
            {
                ret = entry.ActiveCertificates;
            }
            else
            {
                Warning(Verbose,$"M5001-12: issuer {argument.Name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} no certificate available.");
                ret = new X509Certificate2[]{};
            }
            return ret;
        }

        private static bool IsCertificateActive(X509Certificate2 cert)
        {
            bool ret;
            DateTime    now = DateTime.UtcNow;

            // Both bounds are inclusive: a certificate counts as active at the exact instant of
            // NotBefore and of NotAfter.
            ret = (now >= cert.NotBefore) && (now <= cert.NotAfter);

            return ret;
        }

        #endregion
        #endregion
    }
}
