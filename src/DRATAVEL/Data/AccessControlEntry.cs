using System;

using Common;

namespace DRATAVEL.Data
{
    /// <summary>
    /// <para>Defines a basic access control entry. An instance of this class may be
    /// used to report the probable disposition of a requested action to the caller.</para>
    /// </summary>
    /// <remarks>This class can be serialized in JSON/BSON/B64URL/etc by passing
    /// an instance to <see cref="JSONSerialization.WriteObject(System.IO.Stream, object)"/>.
    /// </remarks>
    public class AccessControlEntry
    {
        /// <summary>
        /// Name of the subject that is being evaluated for permission definition.
        /// </summary>
        public String UserName;

        /// <summary>
        /// Disposition being reported on when this is used as a response.
        /// </summary>
        public AccessPrivilege Privilege;
    }

    /// <summary>
    /// <para>Defines an access control entry with additional context data 
    /// and an optional date for access revocation.</para>
    ///
    /// This class is used to populate the member <see cref="AttachmentAccessControl.Entries"/>
    /// if the CUBE server is hosting flag <see cref="PermissionFlag.AccessControl"/>.
    /// Otherwise the common root class <see cref="AccessControlEntry"/> may be used.
    /// </summary>
    public class AccessControlRecord : AccessControlEntry
    {
        /// <summary>
        /// For record entries, this flags indicates if the entry is
        /// a revocation of a prior entry.
        /// </summary>
        public bool IsRevoke;

        /// <summary>
        /// For record entries, this flags indicates if the entry is
        /// a request for permssion instead of a permission grant.
        /// </summary>
        public bool IsQuery;

        /// <summary>
        /// Client's initial size limit in bytes. If zero, the server's policy will apply.
        /// </summary>
        public long InitialQuota;

        /// <summary>
        /// Client's access rights to the attached content.
        /// </summary>
        public PermissionLevel Permission;
    }

    /// <summary>
    /// <para>Defines an access control entry evaluation disposition reporting format.
    /// This is used in a response to the caller (<see cref="AttachResult"/>).</para>
    /// </summary>
    public class AccessControlResult
    {
        /// <summary>
        /// Integer disposition code for one evaluated entry.
        /// </summary>
        public int Disposition;
        public String UserName;
        public PermissionLevel Permission;
    }
}
