/*
 * Wraps one manifest entry as a candidate for trust decisions. When the entry comes from a
 * PublicationCacheManifestSource, the matching cached publication is attached as well. Instances
 * are built only through Create, which requires a manifest with a publication identifier.
 * Publication time and trust relation are worked out on first read and then cached by Lazy, so
 * later changes to the entry are not reflected.
 */
using System;
using DORLERIA.Publications;
using DORLERIA.Manifest;
using DORLERIA.Security.Trust;
using DORLERIA.Security;

namespace DORLERIA.Security.Trust {
    internal class TrustPidInfo {
        /// <summary>
        /// Both Lazy values run their Validate method once, on the first property read.
        /// </summary>
        private readonly Lazy<DateTime> _publicationtime;
        private readonly Lazy<TrustRelation> _trustrelation;

        public String PID {
            get => this.Manifest.PublicationIdentifier;
        }

        //
        // if not null publication is in cache ...
        //
        public PublicationEntry Publication { get; }
        public DateTime PublicationTime {
            get => _publicationtime.Value;
        }
        public IPublicationManifest Manifest { get; }
        public IManifestEntry Entry { get; }
        public TrustRelation Relation {
            get => _trustrelation.Value;
        }

        private TrustPidInfo(IManifestEntry entry, PublicationEntry pentry) {
            this.Entry = entry;
            // Create has already checked this, so the check only matters for a call that bypasses
            // Create.
            this.Manifest = entry.Manifest ?? throw new ArgumentNullException();
            this.Publication = pentry;
            _publicationtime = new Lazy<DateTime>(this.ValidatePublicationTime);
            _trustrelation = new Lazy<TrustRelation>(this.ValidateTrustRelation);
        }

        /// <summary>
        /// Formatting reads PublicationTime, so ToString forces that lazy value to be computed.
        /// </summary>
        public override String ToString() => this.GetType().Name + "(" + this.PID + ", " + this.PublicationTime.ToString("O") + ")";

        private DateTime ValidatePublicationTime() {
            DateTime result;
            if(this.Publication != null) {
                // The cached publication header wins over the manifest change time. If the chosen
                // source has no time, the result is DateTime.MinValue, which TrustPivot.Add treats
                // as older than any real time.
                result = this.Publication.Header?.PublicationTime ?? default;
            } else {
                result = this.Entry.Self.ChangeTime ?? default;
            }
            return result;
        }

        private TrustRelation ValidateTrustRelation() {
            TrustRelation result;
            // For example, a UserManifest maps to User, a RepositoryManifest to Repository, and
            // any other template to Generic. Unspecified is never returned, so TrustPidEntry.Add
            // accepts every info built here.
            switch(this.Manifest.Template) {
                case ManifestKind.UserManifest:
                    result = TrustRelation.User;
                    break;
                 case ManifestKind.RepositoryManifest:
                    result = TrustRelation.Repository;
                    break;
                default:
                    result = TrustRelation.Generic;
                    break;
            }
            return result;
        }

        public static TrustPidInfo Create(IManifestEntry mentry) {
            TrustPidInfo result;
            IPublicationManifest manifest = mentry.Manifest;
            if(manifest != null) {
                // The identifier is required because PID reads it, and trust entries are looked up
                // by that value.
                if(manifest.PublicationIdentifier == null) {
                    throw new ArgumentException("E4518-15: publication identifier missing.");
                }
                // Left null when the entry's source is not a PublicationCacheManifestSource, which
                // makes PublicationTime fall back to the entry's change time.
                PublicationEntry pubentry = (mentry.Source as PublicationCacheManifestSource)?.GetPublicationEntry(mentry.Path);
                result = new TrustPidInfo(mentry, pubentry);
            } else {
                throw new ArgumentException("E4516-10: manifest required.");
            }
            return result;
        }
    }
}
