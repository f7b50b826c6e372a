/*
 * Registers command syntax types and resolves typed words to them. A type's name is split by a
 * CamlNameConverter into word elements that form the entry's prefix. AddNames and AddString give
 * each distinct lowercased word a sequential id, and every prefix of every word is indexed in a
 * character tree, so an abbreviation resolves to a word id, or to the reserved id 0 when
 * ambiguous. Select turns input words into ids, keeps the entries the selector accepts whose id
 * list holds every input id, and orders the results by Rank. One lock object guards the shared
 * collections during registration and lookup.
 */
using Common.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Common
{
    public class CommandDictionary
    {
        /// <summary>
        /// Gets the singleton dictionary instance.
        /// </summary>
        public static readonly CommandDictionary Instance = new CommandDictionary();



        /// <summary>
        /// The syntax types of every registered entry.
        /// </summary>
        public IEnumerable<Type> Types { get { return _all.Select(e => e.SyntaxType); } }



        public CommandDictionary()
        {
            _commands = new Tree<CommandEntryCollection>(StringComparer.InvariantCultureIgnoreCase);
            _names = new SortedList<string, int>(StringComparer.InvariantCultureIgnoreCase);
            _namelist = new List<string>();
            _nametree = new Tree<int>();
            _all = new CommandEntryCollection();
            _camlconvert = new CamlNameConverter();
            _types = new HashSet<Type>();

            // Command word id 0 is reserved to express an invalid state internally.
            AddString("(invalid-string)");
        }



        /// <summary>
        /// Lists each entry on its own line as its space-separated prefix, padded to 30 characters,
        /// followed by the full type name.
        /// </summary>
        public string ToDebugString()
        {
            var buffer = new StringBuilder();

            lock (_lockobj)
            {
                foreach (var entry in _all)
                {
                    buffer.AppendFormat("  {0,-30} {1}", entry.Prefix.ToSeparatorList(" "), entry.SyntaxType.FullName);
                    buffer.AppendLine();
                }
            }

            return buffer.ToString();
        }



        /// <summary>
        /// New suffixes affect only types added afterwards, because CreateEntry computes a prefix
        /// when its type is added; a suffix already present is not added twice.
        /// </summary>
        public void AddTrimSuffixes(params string[] suffixes)
        {
            lock (_lockobj)
            {
                foreach (var suffix in suffixes)
                {
                    if (!_camlconvert.TrimSuffixes.Contains(suffix))
                    { _camlconvert.TrimSuffixes.Add(suffix); }
                }
            }
        }



        /// <summary>
        /// Registers each type not seen before, builds its entry, files it under its prefix in the
        /// prefix tree and in the flat list, and returns how many were new. A type repeated within
        /// one call counts once, because RegisterType records it before the next element is
        /// checked.
        /// </summary>
        public int AddTypes(IEnumerable<Type> types)
        {
            int counter = 0;
            CommandEntryCollection collection;

            lock (_lockobj)
            {
                // Add only new commands.
                foreach (var t in types.Where(t => RegisterType(t)).Select(t => CreateEntry(t)))
                {
                    collection = _commands.Get(t.Prefix);

                    if (null == collection)
                    {
                        collection = new CommandEntryCollection();
                        _commands.Set(t.Prefix, collection);
                    }

                    collection.Add(t);
                    _all.Add(t);

                    ++counter;
                }
            }

            return counter;
        }

        /// <summary>
        /// Both arguments are optional: with no names every entry the selector accepts matches, and
        /// with no selector every type is accepted.
        /// </summary>
        public CommandSelection Select(IEnumerable<string> names = null, TypeSelector selector = null)
        {
            names = names ?? new string[0];
            selector = selector ?? (t => true);

            var ids = NamesToNumbers(names).ToArray();
            var result = SelectCommands(ids, selector).OrderBy(e => e.Rank);

            var selection = new CommandSelection(result);
            return selection;
        }

        /// <summary>
        /// Resolves a word or abbreviation to a word id by walking the name tree one lowercased
        /// character at a time; an ambiguous prefix gives 0, the reserved id.
        /// </summary>
        private int FindName(string name)
        {
            name = name.ToLower();

            IEnumerable<string> path = name.Select(e => new string(e, 1));
            int result;

            lock (_lockobj)
            {
                result = _nametree.Get(path);
            }

            return result;
        }

        /// <summary>
        /// Registers a command syntax type.
        /// </summary>
        /// <param name="type">The command syntax type to be added.</param>
        /// <returns>True, if the type was not registered before.</returns>
        private bool RegisterType(Type type)
        {
            if (!_types.Contains(type))
            {
                _types.Add(type);
                return true;
            }
            else
            { return false; }
        }

        /// <summary>
        /// Returns the id of a known word or assigns the next free one. The word must already be in
        /// _namelist and _names when AddToNameTree runs, because that method looks it up there.
        /// AddString takes no lock itself.
        /// </summary>
        private int AddString(string name)
        {
            name = name.ToLower();

            int current;

            if (!_names.TryGetValue(name, out current))
            {
                current = _namelist.Count;
                _namelist.Add(name);
                _names.Add(name, current);
                AddToNameTree(name, current);
            }

            return current;
        }

        /// <summary>
        /// Each prefix of the name points at the shortest word using that prefix. When several
        /// shortest words of equal length share a prefix, that prefix maps to 0 as ambiguous.
        /// </summary>
        private void AddToNameTree(string name, int id)
        {
            var array = name.Select(e => new string(e, 1)).ToList();
            IEnumerable<string> path;

            for (int i = 1; i <= array.Count; ++i)
            {
                path = array.Take(i);
                var prefix = name.Substring(0, i);
                // Index 0, the reserved string, never counts as a match. Example: with list as id
                // 1 and listen as id 2, the prefixes l to list map to 1, and liste and listen map
                // to 2. Adding lisp as id 3 makes l, li and lis ambiguous, since list and lisp are
                // equally short, so those prefixes become 0.
                var matches = _namelist.Where((n, k) => 0 < k && n.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                var shortest = matches.Where(n => matches.All(m => n.Length <= m.Length)).ToList();
                var existing = 1 == shortest.Count ? _names[shortest[0]] : 0;

                // An ambiguous prefix is written as 0 only when it already held an id, so a prefix
                // that was never unique is left unset.
                if (0 < existing || 0 < _nametree.Get(path))
                { _nametree.Set(path, existing); }
            }
        }

        private IEnumerable<int> NamesToNumbers(IEnumerable<string> names)
        {
            foreach(var name in names)
            { yield return FindName(name); }
        }

        private IEnumerable<string> NumbersToNames(IEnumerable<int> numbers)
        {
            return numbers.Select(n => _namelist[n]);
        }

        internal IEnumerable<int> AddNames(IEnumerable<string> names)
        {
            foreach (var name in names)
            { yield return AddString(name); }
        }



        /// <summary>
        /// The prefix comes from splitting the type name with the converter; the priority attribute
        /// is read only when declared on the type itself, not inherited.
        /// </summary>
        private CommandEntry CreateEntry(Type t)
        {
            var prefix = _camlconvert.ToCamlElements(t.Name);
            var priorityattribute = t.GetCustomAttribute<CommandSelectionPriorityAttribute>(false);
            var entry = new CommandEntry(this, prefix, t, priorityattribute);

            return entry;
        }

        /// <summary>
        /// Candidates are copied under the lock so ranking runs on a fixed list. Each matching
        /// entry is reported with its rank, the entry's priority and the names of its words that
        /// the input did not use.
        /// </summary>
        private IEnumerable<CommandSelectionResult> SelectCommands(int[] ids, TypeSelector selector)
        {
            IEnumerable<CommandEntry> candidates;

            lock (_lockobj)
            {
                // Match all commands
                candidates = _all.Where(e => selector(e.SyntaxType)).ToList();
            }

            foreach (var entry in candidates)
            {
                Rank rank;

                if (null != (rank = ComputeRank(ids, entry.IdList)))
                {
                    CommandSelectionResult result;
                    IEnumerable<int> remaining;

                    rank.Priority = entry.Priority;
                    remaining = entry.IdList.Where(e => !ids.Contains(e));
                    result = new CommandSelectionResult(entry, rank, NumbersToNames(remaining));

                    yield return result;
                }
            }
        }

        /// <summary>
        /// Matches each input id to the first unused equal id in the command's list and returns
        /// null if any input id finds none. First is the position matched by the first input id,
        /// and Remaining is the number of command words left over. For command ids 5, 7, 9: input 7
        /// gives First 1 and Remaining 2, input 9, 5 gives First 2 and Remaining 1, and input 7, 7
        /// gives null. Empty input gives First 0 and Remaining 3.
        /// </summary>
        private Rank ComputeRank(int[] a, int[] c)
        {
            Rank result;
            bool[] occupied = new bool[c.Length];
            int[] ranks = new int[a.Length];
            int i;
            int j;
            int x;

            for (i = 0; i < a.Length; ++i)
            {
                x = a[i];
                bool found = false;

                for (j = 0; j < c.Length; ++j)
                {
                    if (c[j] == x && !occupied[j])
                    {
                        occupied[j] = true;
                        ranks[i] = j;
                        found = true;
                        break;
                    }
                }

                if (!found)
                { return null; }
            }

            result = new Rank();
            result.First = 0 == a.Length ? 0 : ranks[0];
            result.Remaining = c.Length - a.Length;

            return result;
        }



        /// <summary>
        /// All types that have been added to the dictionary.
        /// </summary>
        private readonly HashSet<Type> _types;

        /// <summary>
        /// All commands within a tree indexed by the command prefix.
        /// </summary>
        private readonly Tree<CommandEntryCollection> _commands;

        /// <summary>
        /// Map that returns the id for each name added.
        /// </summary>
        private readonly SortedList<string, int> _names;

        /// <summary>
        /// The list of command tokens added.
        /// </summary>
        private readonly List<string> _namelist;

        /// <summary>
        /// A flat collection of all commands for a cheap iteration.
        /// </summary>
        private readonly CommandEntryCollection _all;

        /// <summary>
        /// Where all names are linked to in form of a character sequence path.
        /// </summary>
        private readonly Tree<int> _nametree;

        /// <summary>
        /// The object used to split type names into command name elements.
        /// </summary>
        private readonly CamlNameConverter _camlconvert;

        /// <summary>
        /// The lock object.
        /// </summary>
        private readonly object _lockobj = new object();
    }
}
