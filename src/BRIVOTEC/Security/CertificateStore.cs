/*
 * Keeps an in-memory certificate cache with two indexes: entries keyed by subject network name
 * plus public key identifier, and sets of entries keyed by key identifier alone. Registration
 * creates the subject entry on demand and lets that entry decide whether to accept the
 * certificate. On acceptance it reports the event, raises SubjectChanged and indexes the key.
 * Lookups resolve entries by the same composite key and read certificates, signer entries or
 * statuses from them. Each dictionary is guarded by locking on itself.
 */
using Common;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Store;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Security {

    /// <summary>
    /// Provides an embedded certificate cache. One required per node.
    /// </summary>
    public class CertificateStore : ICertificateStore {

        /// <summary>
        /// Raised after an accepted registration, carrying the entry's status at that moment.
        /// </summary>
        public event CertificateStoreEventHandler SubjectChanged;

        /// <summary>
        /// Optional label appended in parentheses by ToString, and so shown in trace headers.
        /// </summary>
        public string Tag;

        /// <summary>
        /// Keyed by DeriveIndexKey as "name:keyid"; for example, name "nodeA" with key identifier
        /// "K1" gives "nodeA:K1".
        /// </summary>
        readonly Dictionary<string, SubjectEntry> _entries;
        /// <summary>
        /// Maps a key identifier to every entry registered under it, so subjects with different
        /// names but the same key share one set. An entry is added here only after one of its
        /// certificates is accepted.
        /// </summary>
        readonly Dictionary<string, HashSet<SubjectEntry>> _keymap;

        public IEnumerable<CertificateSubjectStatus> Certificates {
            // The statuses are copied into a list inside the lock, so callers can enumerate the
            // result without holding it.
            get { lock (_entries) { return _entries.Values.Select(e => e.Status).ToList(); } }
        }

        public CertificateStore() {
            _entries = new Dictionary<string, SubjectEntry>();
            _keymap = new Dictionary<string, HashSet<SubjectEntry>>();
        }


        /// <summary>
        /// Evaluated on every access rather than cached.
        /// </summary>
        private bool Verbose => ClassTrace.IsTraceEnabled(typeof(BRIVOTECCertificateStoreTraceFlag));

        public override string ToString() => GetType().Name + (Tag == null ? null : "(" + Tag + ")");


        /// <summary>
        /// Conditional logging.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        protected void Trace(
            bool condition,
            string message, params object[] data) {
            if (condition) {
                Log.Create(LogSeverity.network)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }


        /// <summary>
        /// Registers a certificate with the store.
        /// </summary>
        /// <param name="certificate"></param>
        public bool RegisterCertificate(Certificate certificate) {
            var accepted = false;
            var subject = certificate.Subject;
            // The entry is created before acceptance is decided, so a rejected certificate still
            // leaves an entry for its subject in _entries.
            var entry = GetEntry(subject, true);
            accepted = entry.Register(certificate);
            if (accepted) {
                // Reporting, the event and key indexing run only for accepted certificates, and
                // they run outside the _entries lock.
                CUBESecurityMonitor.Report(SecurityEventCode.NodeContingentCertAccepted, certificate, this);
                var status = entry.Status;
                SubjectChanged?.Invoke(this, new CertificateStoreEventArgs(status));
                RegisterCertificateKey(entry, certificate);
            }
            return accepted;
        }


        /// <summary>
        /// The HashSet means that registering again for the same entry adds no duplicate to the
        /// key's set.
        /// </summary>
        private void RegisterCertificateKey(SubjectEntry entry, Certificate certificate) {
            var keyid = certificate.Subject.PublicKey.KeyIdentifier;
            lock (_keymap) {
                if (!_keymap.TryGetValue(keyid, out var map)) {
                    map = new HashSet<SubjectEntry>();
                    _keymap.Add(keyid, map);
                }
                map.Add(entry);
            }
        }


        /// <summary>
        /// Looks up the status of a given subject key.
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        public CertificateSubjectStatus LookupSubjectStatus(Subject subject) {
            // An unknown subject yields a default status rather than null.
            return GetEntry(subject, false)?.Status ?? new CertificateSubjectStatus();
        }


        /// <summary>
        /// Looks up the certificate for a given subject key.
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        public Certificate LookupSubjectCertificate(Subject subject) {
            var certificate = default(Certificate);
            var entry = GetEntry(subject, false);
            if (entry != null) {
                certificate = entry.Certificate;
            }
            return certificate;
        }


        /// <summary>
        /// Looks up a specific certificate by subject name and signer name.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="signer"></param>
        /// <returns></returns>
        public Certificate LookupCertificate(Subject subject, Subject signer) {
            var certificate = default(Certificate);
            var entry = GetEntry(subject, false);
            if (entry != null) {
                // The signer entry supplies the disposition and signature used to pick the
                // matching certificate from the subject entry; an unknown subject or signer
                // returns null.
                var signerentry = entry.GetSignerEntry(signer);
                if (signerentry != null) {
                    certificate = entry.GetCertificate(
                        signerentry.Disposition,
                        signerentry.Signature);
                }
            }
            return certificate;
        }


        /// <summary>
        /// Gets all certificates signed by a signer key.
        /// </summary>
        /// <param name="signer"></param>
        /// <returns></returns>
        public Certificate[] GetPeerCertificates(Subject signer) {
            var certificates = new List<Certificate>();
            lock (_entries) {
                // For each subject that has a signer entry for signer, this builds a new
                // certificate holding only that signer's signature, instead of returning the
                // entry's stored certificate.
                foreach (var subject in _entries) {
                    var entry = subject.Value;
                    var signerentry = entry.GetSignerEntry(signer);
                    if (signerentry != null) {
                        var cert = new Certificate();
                        cert.Disposition = signerentry.Disposition;
                        cert.Subject = entry.Subject;
                        cert.Signatures = new Signature[] { signerentry.Signature };
                        certificates.Add(cert);
                    }
                }
            }
            return certificates.ToArray();
        }


        /// <summary>
        /// Indicates whether a left key resolves to a certificate that has an active signature
        /// from the right key, and the right key has an active self-signature.
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public bool AreMutuallyTrusting(Subject left, Subject right) {
            var result = false;
            var leftentry = GetEntry(left, false);
            if (leftentry != null) {
                var rightentry = GetEntry(right, false);
                if (rightentry != null) {
                    // Both conditions must hold: left's signer entry for right must be active, and
                    // right's own entry must carry an active signature by right itself. A missing
                    // entry on either side gives false.
                    var leftsignerentry = leftentry.GetSignerEntry(right);
                    if (leftsignerentry != null && leftsignerentry.IsActive) {
                        var rightsignerentry = rightentry.GetSignerEntry(right);
                        if (rightsignerentry != null) {
                            result = rightsignerentry.IsActive;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves a subject from a key identifier and returns null for an unknown key. With a
        /// null name, the key must map to exactly one entry or the method throws. With a name, it
        /// returns the first entry whose NetworkName matches, or null if none does.
        /// </summary>
        public Subject GetOtherNodeCert4765(string keyid, string name) {
            var peersubject = default(Subject);
            lock (_keymap) {
                if (_keymap.TryGetValue(keyid, out var map)) {
                    if (name == null) {
                        if (1 < map.Count) {
                            throw new System.InvalidOperationException(
                                "E4765-03: multiple subject entries exist for given key-identifier.");
                        }
                        // The set cannot be empty here, because each set is created only at the
                        // moment an entry is added to it.
                        peersubject = map.First().Certificate.Subject;
                    }
                    else {
                        peersubject = map.Where(e => e.Subject.NetworkName == name)?.FirstOrDefault()?.Subject;
                    }
                }
            }
            return peersubject;
        }


        /// <summary>
        /// Gets an entry for a subject, optionally creating one if needed.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="createif"></param>
        /// <returns></returns>
        private SubjectEntry GetEntry(Subject subject, bool createif) {
            // DeriveIndexKey dereferences subject and its PublicKey, so a null subject fails here,
            // before the lock is taken.
            var indexkey = DeriveIndexKey(subject);
            lock (_entries) {
                // On a miss with createif false, TryGetValue leaves entry null, and callers treat
                // null as an unknown subject.
                if (!_entries.TryGetValue(indexkey, out var entry) && createif) {
                    entry = new SubjectEntry(this, subject);
                    _entries.Add(indexkey, entry);
                    Trace(Verbose,
                        "M4068-04: subject [" + subject?.ToString() + "] entry created.");
                }
                return entry;
            }
        }

        private string DeriveIndexKey(Subject subject) {
            return subject.NetworkName + ":" + subject.PublicKey.KeyIdentifier;
        }



    }
}
