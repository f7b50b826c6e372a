using System;
using System.Collections.Generic;

using Common;
using DRATAVEL.Exceptions;

namespace DRATAVEL.Data
{
    /// <summary>
    /// This class encapsulates parameters of a request to manage attachments on an item.
    /// </summary>
    public class AttachParameters
    {
        /// <summary>
        /// The attach action denotes the desired operation.
        /// </summary>
        public AttachAction ActionCode;

        /// <summary>
        /// For detaching the item content object,
        /// <see cref="ContentKey"/> is prefered over this field.
        /// 
        /// The binary representation of the attachment content.
        /// </summary>
        public byte[] Content;

        /// <summary>
        /// Format name declaring the encoding syntax of <see cref="Content"/>; required
        /// for writes, and ignored for detach operations. For detach operations, setting
        /// this value is disallowed.
        /// </summary>
        public String ContentType;

        /// <summary>
        /// This value allows selecting attachments for a given item by their storage key.
        /// If this value is specified, it overrides <see cref="Index"/>. Note that the server
        /// implementation may ignore (or possible fault) this case if the item is in a scenario
        /// such as pending replacement or restore operations.
        /// </summary>
        public byte[] ContentKey;

        /// <summary>
        /// For write operations, this field specifies an explicit name to be
        /// associated with the attachment. For read operations, this field corresponds
        /// to an explicitly queried attachment (if it exists).
        /// </summary>
        public String Index;

        /// <summary>
        /// Signature parameters for for <see cref="AttachAction.WriteSigned"/>.
        /// </summary>
        public AttachmentSignature Signature;

        /// <summary>
        /// For attach write operations, Access Control Entries (ACE) define
        /// who is allowed to access and index the data object. This element
        /// is used as a container for those persister requests.
        /// 
        /// This element is ignored if content header flag <see cref="PermissionFlag.AccessControl"/>
        /// is ignored, provided the item is not an attachment to an AAL item.
        /// </summary>
        public AttachmentAccessControl AccessControl;

        /// <summary>
        /// Container that defines retention parameters for item content attachments.
        /// Similar to item retention parameters (<see cref="StoreParameters.Retention"/>),
        /// this element can be used to provisionally associate a selective archival policy
        /// with the attachment.
        /// 
        /// For retention parameters, specify only the first collection element; additional
        /// element values are taken to mean different permutations of the same request.
        /// </summary>
        public List<RetentionParameters> Retention;

        /// <summary>
        /// By default, this element is undefined, meaning the server
        /// will apply a suitable expiration date for the content.
        /// 
        /// If specified, the value must be UTC time.
        /// 
        /// Note that the persister is free to act on this value, though not required.
        /// A CUBE server shall ignore any instructions conveyed by this flag.
        /// </summary>
        public DateTime Expires;

        /// <summary>
        /// Shallow copy: arrays, lists and nested objects stay shared with the original.
        /// </summary>
        public AttachParameters Clone() => (AttachParameters)this.MemberwiseClone();
    }
}
