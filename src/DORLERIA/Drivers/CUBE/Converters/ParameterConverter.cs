/*
 * Converts publication write parameters into the AttachParameters sent in a CUBE attach call. The
 * action is case-insensitive and defaults to attach. An attach carries the content, a content key
 * (the one supplied, or the SHA-256 of the content) and an access-control list built from the
 * readers, writers and owners. A detach carries only a content key, which is required. Any other
 * action throws ArgumentException.
 */
using System;
using System.Collections.Generic;

using Common;
using Security.Context;

using DORLERIA.Repositories;
using DRATAVEL.Data;

namespace DORLERIA.Drivers.CUBE.Converters
{
    internal class ParameterConverter
    {
        public AttachParameters ConvertAttachParameters(DORLERIA.Repositories.Data.PublicationWriteParameters argument)
        {
            AttachParameters par = new AttachParameters();
            par.ContentType = argument.ContentType;
            // When no attachment index is given, "." is used.
            par.Index = argument.AttachmentIndex ?? ".";

            // A null action becomes "attach", and lowercasing lets "Detach" or "ATTACH" match the
            // cases below.
            var action = ValidateAction(argument.Action);
            switch (action)
            {
                case "attach":
                    par.ActionCode = AttachAction.Attach;
                    par.Content = ValidateContent(argument.Content);
                    // A supplied key wins; otherwise the key is the SHA-256 of the content.
                    par.ContentKey = argument.ContentKey ?? par.Content.ToSHA256();
                    par.AccessControl = ValidateAccessControl(argument);
                    break;

                case "detach":
                    par.ActionCode = AttachAction.Detach;
                    // A detach without a content key throws E4448-05.
                    par.ContentKey = ValidateKey(argument.ContentKey);
                    break;

                default:
                    // Reached only for a non-null action other than attach or detach, since a null
                    // action has already become "attach".
                    throw new ArgumentException("E4448-04: publication action " + argument.Action.Quote() + " was not supported.");
            }
            return par;
        }


        #region Implementation
        byte[] ValidateKey(byte[] argument)
        {
            return argument ?? throw new ArgumentException("E4448-05: binary key required.");
        }

        /// <summary>
        /// Entries are added in the order readers, then writers, then owners; a name that appears
        /// in two lists gets one entry for each privilege.
        /// </summary>
        AttachmentAccessControl ValidateAccessControl(DORLERIA.Repositories.Data.PublicationWriteParameters argument)
        {
            AttachmentAccessControl acl = new AttachmentAccessControl();
            acl.Entries = new List<AccessControlEntry>();
            acl.Entries.AddRange(ConvertAccessControlEntries(argument.Readers, AccessPrivilege.Read));
            acl.Entries.AddRange(ConvertAccessControlEntries(argument.Writers, AccessPrivilege.Write));
            acl.Entries.AddRange(ConvertAccessControlEntries(argument.Owners, AccessPrivilege.Owner));
            return acl;

        }

        /// <summary>
        /// Lazy iterator: a null list yields no entries instead of throwing.
        /// </summary>
        IEnumerable<AccessControlEntry> ConvertAccessControlEntries(IEnumerable<string> names, AccessPrivilege privilege)
        {
            if (names != null)
            {
                foreach (var name in names)
                {
                    yield return new AccessControlEntry() { Privilege = privilege, UserName = name };
                }
            }
        }

        /// <summary>
        /// Content passes through unchanged; a null value is not rejected here.
        /// </summary>
        byte[] ValidateContent(byte[] content) => content;
        string ValidateAction(string action) => (action ?? "attach").ToLower();
        #endregion
    }
}
