/*
 * Describes what a namespace read should return: a path into the namespace, a time window, a depth
 * limit and which kinds of elements to include. The parameterless default has an empty Path, which
 * the local namespace resolves to its base directory.
 */
using DORLERIA.Content;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Interfaces
{
    public class ReadOptions
    {
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
        public int? MaximumDepth { get; set; }

        public bool IncludeSelf { get; set; }
        public bool IncludeDeleted { get; set; }
        public bool IncludeHistory { get; set; }
        public string[] Path { get; set; }

        public string CollectionName { get; set; }

        public IDynamicContentSource ContentSource { get; set; }

        public ReadOptions()
        {
            this.Path = new string[0];
        }

        public ReadOptions(string path)
        {
            this.Path = PathBuilder.Parse(path).ToArray();
        }

        public ReadOptions(IEnumerable<string> path)
        {
            this.Path = path.ToArray();
        }

        public ReadOptions(ReadOptions other)
        {
            // A null source yields default options with an empty path; CollectionName and
            // ContentSource are not copied, and Path is the same array object, not a copy.
            if (other != null)
            {
                this.IncludeSelf = other.IncludeSelf;
                this.MaximumDepth = other.MaximumDepth;
                this.IncludeHistory = other.IncludeHistory;
                this.IncludeDeleted = other.IncludeDeleted;
                this.NotBefore = other.NotBefore;
                this.NotAfter = other.NotAfter;
                this.Path = other.Path ?? new String[0];
            }
            else
            {
                this.Path = new String[0];
            }
        }

        public ReadOptions(ReadOptions other, IEnumerable<string> path)
            : this(other)
        {
            this.Path = path.ToArray();
        }

        public ReadOptions Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the Path array and the ContentSource
            // object with this instance.
            return (ReadOptions)this.MemberwiseClone();
        }
    }
}
