/*
 * Caches certificates by subject, in memory and as one PKCS#7 .p7b file per subject in a
 * directory. Each subject maps to an entry under the hex SHA-1 of its encoded distinguished name,
 * and that key also names the file. AddToCache marks changed entries and queues one ModifiedEvent,
 * whose handler writes every modified entry to disk. A lookup that misses in memory queues a
 * LoadEvent, and its handler reads the subject's file and keeps only certificates that have not
 * expired. The lookup then blocks until that load finishes. The map is guarded by a lock on
 * itself, and each entry locks its own set, which keeps at most one certificate at a time.
 */
namespace DORLERIA.Security
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Common;
    using Common.Collections;
    using Common.Stateful;
    using DORLERIA.Configuration;
    using DORLERIA.Security.Abstract;
    public class PfxCertificateCache: StatefulObject, ICertificateCache
    {
        /// <summary>
        /// Keys are hex SHA-1 strings of the raw DN encoding; every access takes a lock on this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, SubjectEntry> _subjectmap;

        public string Directory { get; }

        public PfxCertificateCache(string? directory = null)
        {
            // With no directory given, the configured certificate cache directory is used.
            Directory = directory ?? DORLERIAConfiguration.CertificateCacheDirectory;
            _subjectmap = new Dictionary<string, SubjectEntry>();
            // Binds the two private event types to their handlers, so writing to disk and reading
            // from disk run only through queued events.
            AddHandler<ModifiedEvent>(ProcessModified);
            AddHandler<LoadEvent>(ProcessLoad);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(PfxCertificateCache));
        /// <summary>
        /// Queues a single ModifiedEvent for the whole batch, and none when the input is empty or
        /// every certificate is already held.
        /// </summary>
        public void AddToCache(IEnumerable<X509Certificate2> certs)
        {
            bool updated = false;
            foreach (var c in certs)
            {
                if (AddToCache(c))
                {
                    updated = true;
                }
            }
            if (updated)
            {
                this.QueueEvent(new ModifiedEvent());
            }
        }
        public IEnumerable<X509Certificate2> LookupBySubjectName(X500DistinguishedName dn)
        {
            // Memory is checked first; passing false keeps a miss from creating an empty entry.
            var entry = GetEntry(dn, false);
            if (entry == null)
            {
                // On a miss the caller blocks on the load task; the entry stays null when there is
                // no file or no unexpired certificate in it.
                entry = this.QueueEvent(new LoadEvent(dn)).Task.Result;
            }
            // A subject with no entry yields an empty list, never null.
            var result = (entry != null) ? entry.Certificates : new List<X509Certificate2>();
            // An empty result is traced at warning severity instead of verbose.
            Trace(Verbose, result.Any() ? LogSeverity.Verbose : LogSeverity.Warning, "R5124-06: PFX cache " + dn.Format(false).Quote() + " found " + result.Count() + " certificate(s):", result.ToDebugString());
            return result;
        }
        /// <summary>
        /// Only the in-memory map is cleared and files stay on disk; changes not yet written are no
        /// longer seen by ProcessModified.
        /// </summary>
        public void Clear()
        {
            lock (_subjectmap)
            {
                _subjectmap.Clear();
            }
        }
        private class ModifiedEvent: StatefulObject.EventBase
        {
            public ModifiedEvent()
            {
            }
        }
        private void ProcessModified(ModifiedEvent e)
        {
            SubjectEntry[] entries;
            lock (_subjectmap)
            {
                // Taking a snapshot under the lock lets the file writes run without holding it.
                entries = _subjectmap.Values.Where(s => s.IsModified).ToArray();
            }
            foreach (var s in entries)
            {
                WriteEntry(s);
                // The flag is cleared only after the write returns, so an entry whose write throws
                // stays marked.
                s.ClearModified();
            }
        }
        private class LoadEvent: StatefulObject.WaitableEventTaskBase<X500DistinguishedName, SubjectEntry>
        {
            public LoadEvent(X500DistinguishedName parameters)
               : base(parameters)
            {
            }
        }
        /// <summary>
        /// Any exception is captured and passed to Complete, so the waiting lookup is released
        /// whether or not loading succeeded.
        /// </summary>
        private void ProcessLoad(LoadEvent e)
        {
            var dn = e.Parameters;
            Exception? ex = null;
            try
            {
                var coll = TryReadFile(dn);
                // A missing, unreadable or fully expired file leaves the result unset and creates
                // no entry.
                if (coll != null && 0 < coll.Count)
                {
                    var entry = GetEntry(dn, true);
                    foreach (var cert in coll)
                    {
                        // Each certificate that differs from the one held replaces it, so only the
                        // last one added remains. Adding also marks the entry modified, so the
                        // next write-back pass rewrites its file.
                        entry.AddCertificate(cert);
                    }
                    e.Result = entry;
                }
            }
            catch (Exception thrown)
            {
                ex = thrown;
            }
            e.Complete(ex);
        }
        /// <summary>
        /// Returns true only when the certificate was not already held for its subject.
        /// </summary>
        private bool AddToCache(X509Certificate2 cert)
        {
            return GetEntry(cert.SubjectName, true).AddCertificate(cert);
        }
        /// <summary>
        /// With createif false, a subject that has no entry returns null.
        /// </summary>
        private SubjectEntry GetEntry(X500DistinguishedName dn, bool createif)
        {
            var hash = GetDnHashString(dn);
            SubjectEntry? entry;
            lock (_subjectmap)
            {
                // The lookup and the insert share one lock, so concurrent callers get the same
                // entry for a hash.
                if (!_subjectmap.TryGetValue(hash, out entry) && createif)
                {
                    entry = new SubjectEntry(this, dn, hash);
                    _subjectmap.Add(hash, entry);
                }
            }
            return entry;
        }
        private class SubjectEntry
        {
            private readonly OrderedSet<X509Certificate2> _certificates;
            public IEnumerable<X509Certificate2> Certificates => GetCertificates();
            private PfxCertificateCache Parent { get; }
            public X500DistinguishedName Name { get; }
            public bool IsModified { get; private set; }
            public string SubjectNameHashString { get; }
            public SubjectEntry(PfxCertificateCache parent, X500DistinguishedName dn, string dnhash)
            {
                Name = dn ?? throw new ArgumentNullException(nameof(dn));
                SubjectNameHashString = dnhash;
                Parent = parent;
                // Contains decides equality through the comparer passed here.
                _certificates = new OrderedSet<X509Certificate2>(new CertificateComparer());
            }
            /// <summary>
            /// Replaces the whole set, so an entry holds at most one certificate. The stored copy
            /// is rebuilt from the DER bytes, carries no private key and does not share the
            /// caller's instance.
            /// </summary>
            public bool AddCertificate(X509Certificate2 cert)
            {
                var added = false;
                lock (_certificates)
                {
                    if (!_certificates.Contains(cert))
                    {
                        _certificates.Clear();
                        cert = new X509Certificate2(cert.RawData);
                        _certificates.Add(cert);
                        IsModified = true;
                        added = true;
                    }
                }
                return added;
            }
            public void ClearModified()
            {
                IsModified = false;
            }
            private IEnumerable<X509Certificate2> GetCertificates()
            {
                lock (_certificates)
                {
                    // Returns a copied list, so callers can enumerate it outside the lock.
                    return _certificates.ToList();
                }
            }
        }
        private void WriteEntry(SubjectEntry entry)
        {
            byte[] content;
            var coll = new X509Certificate2Collection(entry.Certificates.ToArray());
            // Exports the entry's certificates as PKCS#7, and the write overwrites any earlier
            // file for this subject.
            content = coll.Export(X509ContentType.Pkcs7);
            var filename = GetFileName(entry);
            File.WriteAllBytes(filename, content);
            Trace(Verbose, "M5124-03: PFX cache " + entry.Name.Format(false).Quote() + " stored:", filename);
        }
        private X509Certificate2Collection? TryReadFile(X500DistinguishedName dn)
        {
            X509Certificate2Collection? result = null;
            // The time is captured once, and certificates whose NotAfter is earlier than it are
            // dropped.
            var now = DateTime.UtcNow;
            var filename = GetFileName(dn);
            try
            {
                if (File.Exists(filename))
                {
                    var content = File.ReadAllBytes(filename);
                    var coll = new X509Certificate2Collection();
                    coll.Import(content);
                    var certs = coll.Cast<X509Certificate2>().Where(e => now <= e.NotAfter).ToArray();
                    if (0 < certs.Length)
                    {
                        result = new X509Certificate2Collection(certs);
                        Trace(Verbose, "M5124-05: PFX cache " + dn.Format(false).Quote() + " loaded " + result.Count + " certificate(s):", filename);
                    }
                }
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged and null is returned, so a damaged file behaves
                // like a miss.
                Warning(true, "W5124-07: PFX cache loading error.", ex, filename);
            }
            return result;
        }
        private string GetFileName(SubjectEntry entry)
        {
            // Both overloads build the same path for a subject: the directory, the hex hash, then
            // ".p7b".
            return System.IO.Path.Combine(Directory, entry.SubjectNameHashString) + ".p7b";
        }
        private string GetFileName(X500DistinguishedName dn)
        {
            return System.IO.Path.Combine(Directory, GetDnHashString(dn)) + ".p7b";
        }
        private static string GetDnHashString(X500DistinguishedName dn)
        {
            // The hash covers the DER bytes, so names that are equal but encoded differently get
            // separate keys and files.
            return dn.RawData.ToSHA1().ToHex();
        }
    }
}
