/*
 * Collects mail addresses keyed by their address string and merges repeated additions into one
 * entry. That entry keeps the latest non-null display name and gathers arbitrary flag objects in a
 * set. Callers add addresses with flags, then pick addresses with a predicate over each entry's
 * flag set. Enumeration yields the merged entries themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.MIME
{
    public class AddressCollection:IEnumerable<MimeMailAddress>
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparer, so "A@x" and "a@x" become two
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string,Entry> _addresses;
        public int Count => this._addresses.Count;

        public AddressCollection()
        {
            this._addresses = new Dictionary<string, Entry>();
        }

        public void Add(MimeMailAddress address,params object[] flags)
        {
            var entry = this.GetEntry(address.Address);

            // A later Add with a null display name keeps the earlier name, while a non-null name
            // replaces it.
            entry.DisplayName = address.DisplayName ?? entry.DisplayName;

            // Flags are held in a HashSet, so adding the same flag object twice has no further
            // effect.
            foreach(var f in flags)entry.Flags.Add(f);
        }

        public void AddRange(IEnumerable<MimeMailAddress> addresses,params object[] flags)
        {
            foreach(var address in addresses)
            {
                this.Add(address,flags);
            }
        }

        public void SetFlag(string name,object flag)
        {
            // An address not yet present is created here with no display name, just as Add would
            // create it.
            this.GetEntry(name).Flags.Add(flag);
        }

        public IEnumerable<MimeMailAddress> WithFlag(Func<ICollection<object>,bool> filter)
        {
            // The filter receives the entry's live flag set, and the result is lazy, so it
            // reflects flags added after the call.
            return this._addresses.Values.Where(e => filter(e.Flags));
        }

        public IEnumerator<MimeMailAddress> GetEnumerator()
        {
            return this._addresses.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this._addresses.Values.GetEnumerator();
        }
        /// <summary>
        /// Both Add and SetFlag use this lookup-or-create, so there is at most one Entry per
        /// address key.
        /// </summary>
        private Entry GetEntry(string name)
        {
            if(!this._addresses.TryGetValue(name,out var entry))
            {
                entry = new Entry(name);
                this._addresses.Add(name,entry);
            }
            return entry;
        }
        private class Entry:MimeMailAddress
        {
            public readonly HashSet<object> Flags;
            public Entry(string address)
            {
                Address = address;
                Flags = new HashSet<object>();
            }
        }
    }
}
