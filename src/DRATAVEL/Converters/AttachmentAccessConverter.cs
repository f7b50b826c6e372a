/*
 * Parses whitespace-separated access-control text into attachment entries, and offers fluent
 * helpers that append entries to an existing list.
 */
using System;
using System.Collections.Generic;

using Common;
using Security.Context;

using DRATAVEL.Data;

namespace DRATAVEL.Converters
{
	public static class AttachmentAccessConverter
	{
		/// <summary>
		/// A label token ending in a colon sets the privilege for every name that follows it, until
		/// the next label; the starting privilege is Read. For example, "alice w: bob carol" gives
		/// alice Read, bob Write and carol Write. Empty text gives an empty list, a trailing label
		/// adds nothing, and duplicate names are kept.
		/// </summary>
		public static AttachmentAccessControl ParseAttachmentAccess(string acltext)
		{
			AccessPrivilege privilege = AccessPrivilege.Read;
			AttachmentAccessControl output = new AttachmentAccessControl();
			output.Entries = new List<AccessControlEntry>();

			foreach (string arg in acltext.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Only a trailing colon marks a label, so "a:b" is treated as a user name.
				if (arg.EndsWith(":"))
				{
					switch (arg.ToLower())
					{
						case "read:":
						case "r:":
							privilege = AccessPrivilege.Read;
							break;
						case "write:":
						case "w:":
							privilege = AccessPrivilege.Write;
							break;
						case "owner:":
						case "o:":
							privilege = AccessPrivilege.Owner;
							break;
						default:
							// Any other label aborts the whole parse, and entries already
							// collected are discarded.
							throw new ArgumentException("E5032-05: unsupported privilege " + arg.Quote() + ".");
					}
				}
				else
				{
					output.Entries.Add(new AccessControlEntry() { Privilege = privilege, UserName = arg });
				}
			}

			return output;

		}

		public static AttachmentAccessControl WithEntry(this AttachmentAccessControl acl, ISecurityContext user, AccessPrivilege privilege = AccessPrivilege.Read)
		{
			return WithEntry(acl, user.UserName, privilege);
		}

		/// <summary>
		/// Mutates and returns the same instance, creating Entries when it is null. The
		/// ISecurityContext overload forwards its UserName here.
		/// </summary>
		public static AttachmentAccessControl WithEntry(this AttachmentAccessControl acl, string username, AccessPrivilege privilege = AccessPrivilege.Read)
		{
			acl.Entries = acl.Entries ?? new List<AccessControlEntry>();
			acl.Entries.Add(new AccessControlEntry() { UserName = username, Privilege = privilege });
			return acl;
		}
	}
}
