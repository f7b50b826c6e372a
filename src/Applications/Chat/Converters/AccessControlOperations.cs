using DORLERIA;
using DORLERIA.Publications;
using Applications.Chat.Data;
using Security.Context;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Converters
{
	public static class AccessControlOperations
	{
		/// <summary>
		/// Returns null, not an empty collection, when the manifest is null, has no access control,
		/// or has no entries. Callers must handle null.
		/// </summary>
		public static AccessControlCollection FromPublicationManifest(IPublicationManifest manifest)
		{
			IEnumerable<PublicationACEntry> ace = manifest?.AccessControl?.Entries;

			if (ace != null && ace.Any())
			{
				return new AccessControlCollection() { Entries = new List<AccessControlEntry>(ace.Select(ConvertACLEntry)) };
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Merges a requested access list into the current one and returns a new collection.
		/// Neither input is changed, and either may be null. Each entry's Status records the
		/// outcome: "manifest" for an entry found only in current, "keep" for one in both with the
		/// same permission, "update" for one in both where requested changes the permission, and
		/// "insert" for one found only in requested. Entries are keyed by UserName, so a repeated
		/// name in either list collapses to its last occurrence.
		/// </summary>
		public static AccessControlCollection CombineRequested(this AccessControlCollection current, AccessControlCollection requested)
		{
			Dictionary<string, AccessControlEntry> d = new Dictionary<string, AccessControlEntry>();
			AccessControlEntry newEntry;
			HashSet<string> hs = new HashSet<string>(d.Keys);

			// Start with a base collection - which is the current
			foreach (AccessControlEntry entry in GetEntries(current))
			{
				// Copies the entry so the statuses written below never reach the caller's current
				// collection.
				newEntry = new AccessControlEntry(entry);
				newEntry.Status = "manifest";
				d[newEntry.UserName] = newEntry;
			}

			// Compare with the requested - which all reference an identity
			// Look! If the current entry does not exist, we need to add a new entry.
			// otherwise, we need to see if there is an update needed OR the entry will be left as is
			foreach (AccessControlEntry requestedEntry in GetEntries(requested))
			{
				// A hit here is the copy made from current, so changing its Permission and Status
				// alters only the result.
				if (d.TryGetValue(requestedEntry.UserName, out newEntry))
				{
					hs.Remove(requestedEntry.UserName);

					if (newEntry.Permission != requestedEntry.Permission)
					{
						// Access control rights were changed - so they must be updated
						newEntry.Permission = requestedEntry.Permission;
						newEntry.Status = "update";
					}
					else
					{
						// Access control rights are unchanged - keep them as is
						newEntry.Status = "keep";
					}
				}
				else
				{
					// In the proposed list, but not in the current list - inserted
					newEntry = new AccessControlEntry(requestedEntry);
					newEntry.Status = "insert";
					d[newEntry.UserName] = newEntry;
				}
			}

			foreach (string key in hs)
			{
				d.Remove(key);
			}

			// Now consolidate the ACL
			AccessControlCollection acl = new AccessControlCollection();

			// Result order follows the dictionary, not the order of either input list.
			acl.Entries = new List<AccessControlEntry>(d.Values);
			return acl;
		}

		/// <summary>
		/// Adds the user named by the security context with the given permission and returns the
		/// same instance so calls can be chained.
		/// </summary>
		public static AccessControlCollection WithParticipant(this AccessControlCollection current, ISecurityContext security, string permission)
		{
			current.WithParticipant(security.UserName, permission);
			return current;
		}

		/// <summary>
		/// Treats a null collection or a null Entries list as empty, so the merge loops never see
		/// null.
		/// </summary>
		static IEnumerable<AccessControlEntry> GetEntries(AccessControlCollection current)
		{
			List<AccessControlEntry> lp = current?.Entries;

			if (lp == null)
			{
				lp = new List<AccessControlEntry>();
			}

			return lp;
		}

		static AccessControlEntry ConvertACLEntry(PublicationACEntry argument)
		{
			AccessControlEntry e = new AccessControlEntry();

			e.UserName = argument.UPN;
			// The permission is stored as its enum name, and CombineRequested compares permissions
			// as these strings.
			e.Permission = argument.Permission.ToString();
			return e;
		}
	}
}
