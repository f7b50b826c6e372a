/*
 * Keeps parameters in insertion order while also allowing lookup by name. Each parameter sits in
 * an Entry that a list (for position) and a dictionary (for name) share. Replacing a parameter
 * changes that shared Entry, so both views move together and only the dictionary key needs
 * updating. Most members lock SyncRoot, and the compound members call other locking members from
 * inside the lock, which works because the lock is reentrant. Added parameters are pointed back at
 * this collection, and value changes are passed on to the owning command when there is one.
 */
using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SOLDATRA.Client
{
    internal class VdbParameterCollection: System.Data.IDataParameterCollection, IEnumerable<IDbDataParameter>
    {
        public int Count => _list.Count;
        public bool IsSynchronized => true;
        public object SyncRoot { get; }

        /// <summary>
        /// Keyed by the name of the entry's parameter; replacing the parameter re-keys its entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _dictionary;
        /// <summary>
        /// Holds entries in position order: Add appends, Insert places, and enumeration and CopyTo
        /// follow this order.
        /// </summary>
        private readonly List<Entry> _list;

        /// <summary>
        /// Stays null when the public constructor is used, so value-change notifications then go
        /// nowhere.
        /// </summary>
        private readonly VdbCommand _cmd;

        public object this[string name]
        {
            get => GetParameterByName(name);
            set => SetParameterByName(name, value);
        }

        /// <summary>
        /// Position-based access; an index outside 0..Count-1 throws from the list.
        /// </summary>
        public object this[int index]
        {
            get
            {
                lock (SyncRoot)
                {
                    return _list[index].Parameter;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Swaps the parameter in place and re-keys the entry under the new parameter's
                    // name. A value that is not a VdbParameter throws InvalidCastException.
                    var p = (VdbParameter)value;
                    var entry = _list[index];
                    // Passing the parameter already stored skips re-keying, so the Update below
                    // changes nothing.
                    if (p != null && p != entry.Parameter)
                    {
                        // Keeping the same name needs no check, but a new name must not belong to
                        // another entry. The check runs before SetParent and re-keying, so a
                        // rejection leaves the collection untouched.
                        if (p.ParameterName != entry.Parameter.ParameterName && _dictionary.ContainsKey(p.ParameterName))
                        {
                            throw new VdbParameterException(DB_STATUS.E_PARAMETER_NAME_ALREADY, $"E4221-46: collection already contains parameter {p.ParameterName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                        }
                        p.SetParent(this);
                        _dictionary.Remove(entry.Parameter.ParameterName);
                        _dictionary.Add(p.ParameterName, entry);
                    }
                    // Updating the shared Entry is what makes lookups by name return the new
                    // parameter as well.
                    entry.Update(p);
                }
            }
        }

        public VdbParameterCollection()
        {
            SyncRoot = new object();
            _dictionary = new Dictionary<string, Entry>();
            _list = new List<Entry>();
        }
        /// <summary>
        /// Ties the collection to a command so that parameter value changes reach it.
        /// </summary>
        internal VdbParameterCollection(VdbCommand cmd):this()
        {
            _cmd = cmd;
        }


        public bool Contains(string name)
        {
            lock(SyncRoot)
            {
                return _dictionary.ContainsKey(name);
            }
        }

        /// <summary>
        /// Returns -1 when no name matches.
        /// </summary>
        public int IndexOf(string parameterName)
        {
            lock (SyncRoot)
            {
                // Compares the current parameter names in list order.
                return _list.FindIndex(e => e.Parameter.ParameterName == parameterName);
            }
        }

        /// <summary>
        /// A missing name is ignored; IndexOf and RemoveAt re-enter the lock already held here.
        /// </summary>
        public void RemoveAt(string parameterName)
        {
            lock (SyncRoot)
            {
                var index = IndexOf(parameterName);
                if (index >= 0)
                {
                    RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Returns the new entry's position, which is the count before appending: adding to a
        /// collection of two parameters returns 2.
        /// </summary>
        public int Add(object value)
        {
            int result;

            // Anything that is not a VdbParameter, null included, falls through to the E4221-47
            // error.
            var p = value as VdbParameter;
            if (p != null)
            {
                if (string.IsNullOrEmpty(p.ParameterName))
                {
                    throw new VdbParameterException(DB_STATUS.E_PARAMETER_NAME_REQUIRED, $"E4221-45: parameter name must be set before adding to collection.");
                }
                p.SetParent(this);
                lock (SyncRoot)
                {
                    if (_dictionary.ContainsKey(p.ParameterName))
                    {
                        throw new VdbParameterException(DB_STATUS.E_PARAMETER_NAME_ALREADY, $"E4221-46: collection already contains parameter {p.ParameterName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                    }
                    result = _list.Count;
                    var entry = new Entry(p);
                    _dictionary.Add(p.ParameterName, entry);
                    _list.Add(entry);
                }
                return result;
            }
            throw new VdbParameterException(DB_STATUS.E_PARAMETER_OBJECT_REQUIRED, $"E4221-47: expected [{nameof(VdbParameter)}] argument, got [{value}].");
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _list.Clear();
                _dictionary.Clear();
            }
        }

        /// <summary>
        /// Matches by reference, so a different object with the same name is not found; a
        /// non-parameter gives false.
        /// </summary>
        public bool Contains(object value)
        {
            lock (SyncRoot)
            {
                return value is VdbParameter p && _list.Any(e => ReferenceEquals(e.Parameter, p));
            }
        }

        /// <summary>
        /// Also matches by reference and returns -1 when the value is absent.
        /// </summary>
        public int IndexOf(object value)
        {
            lock (SyncRoot)
            {
                return _list.FindIndex(e => ReferenceEquals(e.Parameter, value));
            }
        }

        /// <summary>
        /// Runs the same checks as Add but places the entry at index instead of appending it.
        /// </summary>
        public void Insert(int index, object value)
        {
            var p = value as VdbParameter;
            if (p == null)
            {
                throw new VdbParameterException(DB_STATUS.E_PARAMETER_OBJECT_REQUIRED, $"E4221-47: expected [{nameof(VdbParameter)}] argument, got [{value}].");
            }
            if (string.IsNullOrEmpty(p.ParameterName))
            {
                throw new VdbParameterException(DB_STATUS.E_PARAMETER_NAME_REQUIRED, $"E4221-45: parameter name must be set before adding to collection.");
            }
            p.SetParent(this);
            lock (SyncRoot)
            {
                if (_dictionary.ContainsKey(p.ParameterName))
                {
                    throw new VdbParameterException(DB_STATUS.E_PARAMETER_NAME_ALREADY, $"E4221-46: collection already contains parameter {p.ParameterName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                }
                var entry = new Entry(p);
                _dictionary.Add(p.ParameterName, entry);
                _list.Insert(index, entry);
            }
        }

        public bool IsFixedSize => false;

        public bool IsReadOnly => false;

        /// <summary>
        /// A value that is not in the collection is ignored.
        /// </summary>
        public void Remove(object value)
        {
            lock (SyncRoot)
            {
                var index = IndexOf(value);
                if (index >= 0)
                {
                    RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// An out-of-range index throws before either structure changes.
        /// </summary>
        public void RemoveAt(int index)
        {
            lock (SyncRoot)
            {
                var entry = _list[index];
                _list.RemoveAt(index);
                // Removes by the parameter's current name, the entry's key.
                _dictionary.Remove(entry.Parameter.ParameterName);
            }
        }

        /// <summary>
        /// Copies a snapshot of the parameters, in list order, into array starting at index.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            lock (SyncRoot)
            {
                _list.Select(e => e.Parameter).ToArray().CopyTo(array, index);
            }
        }

        /// <summary>
        /// An unknown name throws ArgumentException rather than a parameter exception.
        /// </summary>
        internal object GetParameterByName(string name)
        {
            VdbParameter p;
            lock (SyncRoot)
            {
                if(!_dictionary.TryGetValue(name, out var entry))
                {
                    throw new ArgumentException($"E4221-48: collection does not contain parameter {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                }
                p = entry.Parameter;
            }
            return p;
        }

        /// <summary>
        /// Values that are not a VdbParameter are ignored without error.
        /// </summary>
        public void SetParameterByName(string name, object value)
        {
            if(value is VdbParameter p)
            {
                lock (SyncRoot)
                {
                    if (_dictionary.TryGetValue(name, out var entry))
                    {
                        // Replaces in place through the index setter, so a parameter with a
                        // different name re-keys the entry. Setting "@a" to a parameter named "@b"
                        // makes lookup by "@a" fail and lookup by "@b" succeed.
                        this[_list.IndexOf(entry)] = p;
                    }
                    else
                    {
                        // An unknown name appends p under p's own ParameterName, which need not
                        // equal name.
                        Add(p);
                    }
                }
            }
        } 

        /// <summary>
        /// Enumerates the live list lazily and without the lock, so changing the collection during
        /// enumeration makes the list's enumerator throw.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _list.Select(e => e.Parameter).GetEnumerator();
        }

        /// <summary>
        /// Yields the same sequence, typed for IEnumerable&lt;IDbDataParameter&gt;.
        /// </summary>
        IEnumerator<IDbDataParameter> IEnumerable<IDbDataParameter>.GetEnumerator()
        {
            return _list.Select(e => e.Parameter).GetEnumerator();
        }

        /// <summary>
        /// Passes the change to the owning command, or does nothing if there is none.
        /// </summary>
        internal void NotifyParameterValueChanged(VdbParameter p)
        {
            _cmd?.NotifyParameterValueChanged();
        }

        /// <summary>
        /// A mutable holder shared by the list and the dictionary, so a single Update changes what
        /// both return.
        /// </summary>
        private class Entry
        {
            public VdbParameter Parameter { get; private set; }

            public Entry(VdbParameter p)
            {
                Parameter = p;
            }

            /// <summary>
            /// Only the index setter calls this; the dictionary key has to be moved separately.
            /// </summary>
            public void Update(VdbParameter p)
            {
                Parameter = p;
            }
        }
    }
}
