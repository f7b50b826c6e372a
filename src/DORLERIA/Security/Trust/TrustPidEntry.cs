/*
 * Groups trust information for one publication identifier into one TrustPivot per trust relation.
 * Each pivot is created on first use and then kept for the life of the entry. Add routes an info
 * to the pivot for its relation. Get awaits that pivot's resolved value, and TryGet reads whatever
 * it holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Security;
using DORLERIA.Security.Trust;
using Common;
using static Common.LogMessageExtensions;

namespace DORLERIA.Security.Trust {
    internal class TrustPidEntry {
        /// <summary>
        /// Keyed by relation, and also used as the lock object that guards pivot creation.
        /// </summary>
        private readonly Dictionary<TrustRelation, TrustPivot> _latestinfos;

        public DORLERIATrustMonitor Monitor { get; }
        public String PID { get; }

        public TrustPidEntry(DORLERIATrustMonitor monitor, String pid) {
            this.PID = pid;
            this.Monitor = monitor;
            _latestinfos = new Dictionary<TrustRelation, TrustPivot>();
        }

        public Boolean Add(TrustPidInfo info) {
            Boolean result = false;
            TrustRelation relation = info.Relation;
            // Unspecified is rejected before a pivot lookup, so Add never creates a pivot for that
            // relation.
            if(relation == TrustRelation.Unspecified) {
                throw new ArgumentException();
            }
            // The result is whatever the pivot's Add returns.
            result = this.GetPivot(relation).Add(info);
            return result;
        }

        public Task<TrustPidInfo> Get(TrustRelation relation) => this.GetPivot(relation).GetCurrent();

        public TrustPidInfo TryGet(TrustRelation relation) => this.GetPivot(relation).TryGetCurrent();

        private TrustPivot GetPivot(TrustRelation relation) {
            TrustPivot result;
            // Holding the lock makes concurrent first calls for the same relation share one pivot
            // instead of each creating and storing their own.
            lock(_latestinfos) {
                if(!_latestinfos.TryGetValue(relation, out result)) {
                    result = new TrustPivot(this, relation);
                    _latestinfos[relation] = result;
                }
            }
            return result;
        }
    }
}
