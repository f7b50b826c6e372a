/*
 * Options for taking a lock; Clone gives a shallow copy for use inside the assembly.
 */
using System;
using DORLERIA.Namespaces;

namespace DORLERIA.Collections.Data {

    public class LockParameters {
        public bool Exclusive;
        public string Owner;
        public TimeSpan? Timeout;
        public LockDomain Domain;
        public string Scope;

        internal LockParameters Clone() => (LockParameters)this.MemberwiseClone();
    }

}
