/*
 * Stores, for each access method, a set of names and answers access checks in which a grant at a
 * method with an equal or higher integer value also satisfies the check. Grant adds names to a
 * sorted set that is created the first time a method gets a name. Revoke removes names from the
 * given method and from every higher-valued method, which is the same range CheckAccess scans. The
 * string overloads split a space-separated list and pass it to the enumerable overloads. CopyFrom
 * merges another collection into this one, method by method, through GetNames and Grant.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Security
{
    public class AccessControlCollection : IAccessControlCollection
    {
        public Dictionary<AccessMethod, ICollection<string>> Permissions { get; set; }

        /// <summary>
        /// A method whose set has been emptied by Revoke stays in the dictionary but still counts
        /// as empty here.
        /// </summary>
        public bool IsEmpty { get { return !Permissions.Any(p => p.Value.Any()); } }
        public AccessControlCollection()
        {
            Permissions = new Dictionary<AccessMethod, ICollection<string>>();
        }

        public void Grant(AccessMethod method, string name)
        {
            Grant(method, Split(name));
        }
        public void Revoke(AccessMethod method, string name)
        {
            Revoke(method, Split(name));
        }

        public bool CheckAccess(AccessMethod method, string name)
        {
            // Scans every method valued at or above the requested one, so a name granted at value
            // 2 passes a check for value 1, but not the other way round.
            foreach (var m in Enum.GetValues(typeof(AccessMethod))
                .Cast<AccessMethod>()
                .Where(m => (int)m >= (int)method)
                )
            {
                if (Permissions.TryGetValue(m, out var ua))
                {
                    if (ua.Contains(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void Grant(AccessMethod method, IEnumerable<string> names)
        {
            if (!Permissions.TryGetValue(method, out var ua))
            {
                // SortedSet keeps each method's names ordered, so GetNames returns them sorted.
                Permissions[method] = ua = new SortedSet<string>();
            }
            foreach (var n in names)
            {
                // The Contains test keeps duplicates out even if Permissions was assigned a
                // collection type that allows them.
                if (!ua.Contains(n))
                {
                    ua.Add(n);
                }
            }
        }

        public void Revoke(AccessMethod method, IEnumerable<string> names)
        {
            // Removing from the whole upward range guarantees that CheckAccess(method, n) returns
            // false for each revoked n afterwards. Grants at lower-valued methods are left alone.
            foreach (var m in Enum.GetValues(typeof(AccessMethod))
                .Cast<AccessMethod>()
                .Where(m => (int)m >= (int)method)
                )
            {
                if (Permissions.TryGetValue(m, out var ua))
                {
                    foreach (var n in names)
                    {
                        ua.Remove(n);
                    }
                }
            }
        }

        IEnumerable<string> Split(string names)
        {
            // Runs of spaces give no empty names, so "a  b" yields "a" and "b", and an all-space
            // string grants or revokes nothing.
            return names.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public IEnumerable<string> GetNames(AccessMethod method)
        {
            if (Permissions.TryGetValue(method, out var ua))
            {
                // Returns a copy, so callers cannot change the stored set through the result.
                return ua.ToList();
            }
            return new string[] { };
        }

        public IEnumerable<string> GetNames()
        {
            // Each name appears once, however many methods grant it.
            return Permissions.Values.SelectMany(u => u).Distinct();
        }

        public void CopyFrom(IAccessControlCollection acl)
        {
            foreach (var method in Enum.GetValues(typeof(AccessMethod)).Cast<AccessMethod>())
            {
                var names = acl.GetNames(method);
                // Methods with no names are skipped, because Grant would otherwise create an empty
                // entry for them.
                if (names.Any())
                {
                    Grant(method, names);
                }
            }
        }

        public bool IsMethodRestrictedTo(params AccessMethod[] methods)
        {
            // Returns false as soon as a method outside the given list has any name. An empty
            // collection returns true for any arguments.
            foreach (AccessMethod method in Enum.GetValues(typeof(AccessMethod)))
            {
                if (!methods.Contains(method) && GetNames(method).Any())
                {
                    return false;
                }
            }
            return true;
        }
        public string ToDebugString()
        {
            var sb = new StringBuilder();
            // Entries are joined with "; " in the dictionary's enumeration order, including
            // methods whose sets are empty.
            foreach (var p in Permissions)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.AppendFormat("{0}: {1}", p.Key, p.Value.ToSeparatorList());
            }
            return sb.ToString();
        }
    }
}
