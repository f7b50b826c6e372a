using System;
using System.Linq;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Store
{
    /// <summary>
    /// Type used to pump events from the store to registered observers
    /// </summary>
    public class CertificateStoreEventArgs : EventArgs
    {
        /// <summary>
        /// Never null; the constructor rejects a null status.
        /// </summary>
        public CertificateSubjectStatus Status { get; }
        /// <summary>
        /// Read through Status on each access, not copied.
        /// </summary>
        public Subject Subject => Status.Subject;

        /// <summary>
        /// Creates the event data for a subject status
        /// </summary>
        internal CertificateStoreEventArgs(CertificateSubjectStatus status) => Status = status ?? throw new ArgumentNullException(nameof(status));
    }
}
