/*
 * Keeps an ordered list of repository locators with no duplicates: a HashSet rejects repeats while
 * a List keeps insertion order, and one lock guards both together with the cursor. GetNext hands
 * out locators one at a time through a shared cursor that Reset rewinds. Enumeration, Locators and
 * ToDebugString work on a copy taken under the lock, so adding during iteration does not disturb
 * the loop. With RemoteOnly, which is the default, local repositories are silently skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common;
using DORLERIA.Extensions;
using DORLERIA.Repositories;

namespace DORLERIA.Streams
{
    public class RepositoryLocatorList : IEnumerable<IRepositoryLocator>, IRepositoryBindingSource
    {
        private readonly object _syncroot = new object();
        private readonly List<IRepositoryLocator> _list;
        private readonly HashSet<IRepositoryLocator> _locators;

        /// <summary>
        /// Index of the next locator GetNext returns, shared by all callers, so concurrent callers
        /// each receive a different entry.
        /// </summary>
        private int _index;

        public int Count => _list.Count;
        public IEnumerable<IRepositoryLocator> Locators => GetLocators();

        public bool RemoteOnly { get; }

        public RepositoryLocatorList(bool remoteonly = true)
        {
            RemoteOnly = remoteonly;
            _locators = new HashSet<IRepositoryLocator>();
            _list = new List<IRepositoryLocator>();
        }

        /// <summary>
        /// This constructor is always remote-only, so local locators in the input are dropped.
        /// </summary>
        public RepositoryLocatorList(IEnumerable<IRepositoryLocator> enumerable) : this(true)
        {
            AddRange(enumerable);
        }

        #region publics ...

        public string ToDebugString()
        {
            return GetLocators().Select(r => r.Location).ToSeparatorList();
        }

        public void Add(IRepositoryLocator locator)
        {
            // Local repositories are skipped without an error.
            if (RemoteOnly && locator.IsLocalRepository()) return; // not registered

            lock (_syncroot)
            {
                // Duplicates are judged by the HashSet's equality; adding the same locator again
                // keeps its first position.
                if (_locators.Add(locator))
                    _list.Add(locator);
            }
        }
        public void AddRange(IEnumerable<IRepositoryLocator> locators)
        {
            foreach (var locator in locators)
            {
                Add(locator);
            }
        }
        /// <summary>
        /// Iterates a snapshot of the other list, so passing this list to itself ends; each entry
        /// is filtered again by this list's RemoteOnly.
        /// </summary>
        public void Add(RepositoryLocatorList list)
        {
            foreach (var locator in list)
            {
                Add(locator);
            }
        }

        public void Reset()
        {
            lock (_syncroot)
            {
                _index = 0;
            }
        }
        public IRepositoryLocator GetNext()
        {
            IRepositoryLocator locator = null;
            lock (_syncroot)
            {
                // With 2 entries, calls return the first, the second, then null until Reset. The
                // cursor compares against the current count, so entries added after exhaustion are
                // returned next.
                if (_index < _list.Count)
                {
                    locator = _list[_index++];
                }
            }
            return locator;
        }

        #endregion

        #region IEnumerable
        public IEnumerator<IRepositoryLocator> GetEnumerator() => GetLocators().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetLocators().GetEnumerator();
        #endregion

        #region IRepositoryBindingSource
        /// <summary>
        /// Returns this instance itself, not a copy.
        /// </summary>
        RepositoryLocatorList IRepositoryBindingSource.GetRepositories() => this;
        #endregion

        private IEnumerable<IRepositoryLocator> GetLocators()
        {
            lock (_syncroot)
            {
                return _list.ToList();
            }
        }
    }
}
