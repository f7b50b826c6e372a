using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
    /// <summary>Provides services for adding and removing types from a shared BIF collection.</summary>
    public static class ClassTrace {
        #region BIF support
        /// <summary>Adds or removes the specified type from a collection of types that support tracing.</summary>
        /// <returns>True for success; flase if no change.</returns>
        public static bool SetTrace(this Type classtype, bool enable = true) {
            bool result = false;
            // The timestamp is taken before the lock. Clear compares it with the StartCapture
            // mark.
            DateTime now = UniqueTimeSource.GetUniqueTime();
            lock (_lockobj) {
                if (enable) {
                    // Types are keyed by FullName. Enabling a type that is already traced keeps
                    // its original timestamp and returns false.
                    if (false == _types.ContainsKey(classtype.FullName)) {
                        _types.Add(classtype.FullName, now);
                        result = true;
                    }
                }
                else {
                    // Returns false when the type was not traced.
                    result = _types.Remove(classtype.FullName);
                }
            }
            return result;
        }

        /// <summary>Sets trace to the opposite of its prior value.</summary>
        public static void ToggleTrace(this Type classtype) {
            // Holding the lock makes the read and the write one step for other ClassTrace callers.
            // The lock is re-entrant, so the nested locks inside do not block.
            lock (_lockobj) {
                classtype.SetTrace(!classtype.IsTraceEnabled());
            }
        }
        
        /// <summary>Returns true if the specified type is traced.</summary>
        /// <remarks>Returns true if the specified class or any base class is being traced.</remarks>
        public static bool IsTraceEnabled(this Type classtype) {
            lock (_lockobj) {
                // Walks the base chain, so tracing a base class traces every derived type, even
                // after the derived type's own entry is removed.
                for (; null != classtype; classtype = classtype.BaseType) {
                    if (_types.ContainsKey(classtype.FullName)) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Stays DateTime.MinValue until StartCapture runs, so Clear before any capture removes
        /// every type added later than that value.
        /// </summary>
        private static DateTime _tfirst;
        /// <summary>A conceptual marker indicating that the next block of terms is new.</summary>
        public static void StartCapture() {
            lock (_lockobj) {
                _tfirst = UniqueTimeSource.GetUniqueTime();
            }
        }
        /// <summary>Removes any types added since the last StartCapture call.</summary>
        public static void Clear() {
            lock (_lockobj) {
                // The comparison is strictly later. Keys are collected first because the
                // dictionary cannot change while it is being enumerated.
                var entries = new HashSet<string>(_types.Where(e => (e.Value > _tfirst)).Select(e => e.Key));
                foreach (var type in entries) {
                    _types.Remove(type);
                }
            }
        }
        static readonly object _lockobj = new object();
        static readonly Dictionary<string, DateTime> _types = new Dictionary<string, DateTime>();
        #endregion
    }
}
