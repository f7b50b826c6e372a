using System;
using System.Linq;
using Common;

namespace DRATAVEL.Converters
{
    /// <summary>
    /// CUBE4274.
    /// </summary>
    public static class PolicyNameConverter
    {
        /// <summary>
        /// Extract a group name from a policy name and given owner.
        /// </summary>
        /// <param name="username">the owner of the source attachment.</param>
        /// <param name="policyname">the policy-index name assigned to that attachment.</param>
        /// <param name="owner">receives the extracted owner.</param>
        /// <param name="group">receives the extracted group.</param>
        public static void ExtractPolicyName(string username, string policyname, out string owner, out string group)
        {
            // An empty or whitespace policy name means the caller owns it and has no group.
            if (string.IsNullOrWhiteSpace(policyname))
            {
                owner = username;
                group = null;
            }
            else
            {
                // Splitting at most twice keeps further colons inside the group, e.g. "ann:a:b"
                // gives owner "ann" and group "a:b"; the group check below then decides whether
                // that is accepted.
                var parts = policyname.Split(new[] { ':' }, 2);

                switch (parts.Length)
                {
                    case 1: // <groupname>
                        owner = username;
                        group = parts.First();
                        break;

                    case 2: // <username>:<groupname>
                        owner = parts.First();
                        group = parts.Last();
                        break;

                    // Unreachable with a limit of two, since Split always returns one or two
                    // parts.
                    default:
                        throw new ArgumentException("E4449-16: policy-name malformed.");
                }

                // Both branches produce a group, which must pass file-name validation.
                if (!NameValidation.ValidateFileName(group))
                {
                    throw new ArgumentException("E4449-18: storage-group argument malformed.");
                }
            }
        }

        /// <summary>
        /// The key is the SHA-256 of "owner:group", so ("a","b:c") and ("a:b","c") hash to the same
        /// key.
        /// </summary>
        public static byte[] BuildPolicyKey(String owner, String group)
        {
            return (owner + ":" + group).ToSHA256();
        }
    }
}
