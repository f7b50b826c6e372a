using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// A path split into its last name and the path of the container holding it.
    /// </summary>
    public class PathInfo
    {
        /// <summary>The last name of the path.</summary>
        public string Name { get; }

        /// <summary>The names before the last one; empty for a single name.</summary>
        public string[] Container { get; }

        /// <exception cref="ArgumentException">The path has no names.</exception>
        public PathInfo(IEnumerable<string> path)
        {
            var names = path?.ToArray() ?? new string[0];
            if (0 == names.Length)
            {
                throw new ArgumentException("E2244-13: non-empty path required.");
            }
            Name = names[names.Length - 1];
            Container = names.Take(names.Length - 1).ToArray();
        }
    }
}
