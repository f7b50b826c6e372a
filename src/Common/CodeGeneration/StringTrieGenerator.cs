/*
 * Builds a compressed trie from key/value string pairs. It can then look keys up directly,
 * serialize the trie into a byte table, or emit C# source for a switch-based lookup method.
 * PopulateStates must run first. It groups keys by character recursively and merges single-branch
 * chains into one state whose Prefix holds the merged characters. It also registers each kept
 * state in _states, where the list position is the state's Index. GenerateMethod calls
 * PopulateStates itself, while Lookup and GenerateTable read the _start and _states it leaves
 * behind. Several items with the same key each keep their value, and a lookup returns all of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.CodeGeneration {
    public class StringTrieGenerator {
        /// <summary>
        /// Each state is registered only after all of its descendants, so _start is the last state
        /// added. For that reason GenerateTable writes its Index into the header instead of
        /// assuming 0.
        /// </summary>
        private State _start;
        /// <summary>
        /// Every state kept after chain merging, in registration order. A state's position here
        /// equals its Index, which the table and the generated code use as its id.
        /// </summary>
        private readonly List<State> _states = new List<State>();

        /// <summary>
        /// Non-null only while GenerateMethod runs; its finally block resets it.
        /// </summary>
        protected StringBuilder Buffer { get; private set; }

        public string MethodName { get; set; }

        /// <summary>
        /// Default name for the emitted method when the caller sets none.
        /// </summary>
        public StringTrieGenerator() {
            MethodName = "Lookup";
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless the VERBOSE symbol is defined
        /// where they are made.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(string message) => Log.Debug("[{0,-30}] {1}", new object[2] { "STG", message });

        /// <summary>
        /// Rebuilds the states from items and appends one case per state to a switch on the state
        /// number s. Each case holds a nested switch on the current character, with one label per
        /// successor character.
        /// </summary>
        public string GenerateMethod(IEnumerable<KeyValuePair<string, string>> items) {
            try {
                PopulateStates(items);
                Buffer = new StringBuilder();
                Buffer.AppendLine("public static string " + MethodName + "(string argument) {");
                Buffer.AppendLine("string prefix = string.Empty;");
                Buffer.AppendLine("int i, s = 0, length = argument.Length;");
                // The emitted loop runs one step past the end of argument, so the final step sees
                // the '\0' end marker. It also stops as soon as s becomes negative.
                Buffer.AppendLine("for(i = 0; i <= length && 0 <= s; ++i) {");
                Buffer.AppendLine("\tchar c = i < length ? argument[i] : '\\0';");
                Buffer.AppendLine("\tswitch(s) {");
                foreach (var state in _states) {
                    Buffer.AppendLine("\t\tcase " + state.Index + ":");
                    Buffer.AppendLine("\t\t\tswitch(c) {");
                    foreach (var successor in state.Successors) {
                        // A single quote or a backslash needs a leading backslash to form a valid
                        // char literal. For example, the key ' is emitted as case '\''.
                        Buffer.AppendLine("\t\t\tcase '" + (successor.Key == '\'' || successor.Key == '\\' ? "\\" : "") + successor.Key + "':");
                        Buffer.AppendLine("\t\t\t\tbreak;");
                    }

                    Buffer.AppendLine("\t\t\t}");
                    Buffer.AppendLine("\t\t\tbreak;");
                }

                Buffer.AppendLine("}");
                Buffer.AppendLine("}");
                Buffer.AppendLine("}");
                return Buffer.ToString();
            } finally {
                // Runs even when PopulateStates throws, so no builder is kept between calls.
                Buffer = null;
            }
        }

        /// <summary>
        /// Walks the trie built by PopulateStates without generating code. i runs one past the end
        /// of argument so that the final '\0' marker triggers output of the values at the matching
        /// state.
        /// </summary>
        public IEnumerable<string> Lookup(string argument) {
            var state = _start;
            var length = argument.Length;
            for (var i = 0; i <= length; ++i) {
                var c = i < length ? argument[i] : '\0';
                // Positions before Depth belong to the state's merged Prefix, which covers
                // argument positions Depth - Prefix.Length through Depth - 1. For keys "abc" and
                // "abd", the start state has Depth 2 and Prefix "ab". At i = 1, offset = 1 - (2 -
                // 2) = 1, which is compared with 'b'.
                if (i < state.Depth) {
                    var offset = i - (state.Depth - state.Prefix.Length);
                    if (offset < 0)
                        throw new InvalidOperationException("E3345-01: unexpected.");
                    if (c != state.Prefix[offset])
                        break;
                } else if (i == state.Depth) {
                    // At the branching position, end of input yields every value stored for this
                    // state. Otherwise the character picks a successor whose Prefix begins with
                    // that same character, so the next iteration checks that successor's Prefix
                    // from offset 1.
                    if (c == '\0') {
                        foreach (var value in state.Values)
                            yield return value;
                    } else if (!state.Successors.TryGetValue(c, out state)) {
                        // No key continues with this character, so the sequence ends without
                        // yielding anything.
                        break;
                    }
                } else {
                    throw new InvalidOperationException("E3345-02: unexpected.");
                }
            }
        }

        public void PopulateStates(IEnumerable<KeyValuePair<string, string>> items) {
            _start = CreateState(0, items);
        }

        /// <summary>
        /// Splits items by the character at position depth. Keys exactly depth long end here and
        /// contribute their values, longer keys are grouped by that character, and shorter keys are
        /// skipped. Each group becomes a child through CreateState at depth + 1. The group
        /// character is then put in front of the child's Prefix, so a merged chain collects its
        /// characters from the innermost outward.
        /// </summary>
        private SuccessorInfo GetSuccessors(int depth, IEnumerable<KeyValuePair<string, string>> items) {
            var groups = new Dictionary<char, ItemList>();
            var values = new List<string>();
            foreach (var item in items) {
                var key = item.Key;
                var length = key.Length;
                if (length < depth)
                    continue;
                var c = length == depth ? '\0' : key[depth];
                // A key that ends here maps to '\0'. A key that holds an actual '\0' character at
                // this position is handled the same way, and its value is stored here.
                if ('\0' < c) {
                    if (!groups.TryGetValue(c, out var group)) {
                        group = new ItemList();
                        groups.Add(c, group);
                    }

                    group.Add(item);
                } else {
                    values.Add(item.Value);
                }
            }

            var successors = new Dictionary<char, State>();
            foreach (var group in groups) {
                var state = CreateState(depth + 1, group.Value);
                state.Prefix = group.Key.ToString() + state.Prefix;
                successors.Add(group.Key, state);
            }

            return new SuccessorInfo { Successors = successors, Values = values };
        }

        private State CreateState(int depth, IEnumerable<KeyValuePair<string, string>> items) {
            var info = GetSuccessors(depth, items);
            // A state with exactly one successor and no values is never created; the successor is
            // returned in its place, and the caller prepends its own character. For keys "abc" and
            // "abd", depths 0 and 1 collapse this way. The root therefore becomes the depth-2
            // state with Prefix "ab" and successors 'c' and 'd'.
            if (1 == info.Successors.Count && info.Values.Count == 0)
                return info.Successors.First().Value;
            return new State(this, depth) {
                Successors = info.Successors,
                Values = info.Values
            };
        }

        /// <summary>
        /// Called from the State constructor; the returned index is the list count before the add.
        /// </summary>
        private int AddState(State state) {
            var index = _states.Count;
            _states.Add(state);
            return index;
        }

        public StringTrieTableReader GenerateTableReader() => new StringTrieTableReader(GenerateTable());

        /// <summary>
        /// Writes a header of int32 values: the state count, the start index, then one data offset
        /// per state. After it comes a data block holding, for each state, its Prefix, successor
        /// count, value count, (character, target index) pairs and value strings. Offsets are
        /// relative to the data block start, which the reader recomputes as 8 + 4 * count.
        /// </summary>
        public byte[] GenerateTable() {
            using (var data = new MemoryStream())
            using (var output = new MemoryStream()) {
                using (var header = new MemoryStream()) {
                    StreamExtensions.Write(header, BitConverter.GetBytes(_states.Count));
                    StreamExtensions.Write(header, BitConverter.GetBytes(_start.Index));
                    foreach (var state in _states) {
                        StreamExtensions.Write(header, BitConverter.GetBytes((int) data.Position));
                        // The unmerged root state's Prefix is never assigned, so it is written as
                        // an empty string.
                        NBStreamExtensions.WriteString(data, state.Prefix ?? "");
                        NBStreamExtensions.WriteVarInteger(data, state.Successors.Count);
                        NBStreamExtensions.WriteVarInteger(data, state.Values.Count);
                        foreach (var successor in state.Successors) {
                            NBStreamExtensions.WriteVarInteger(data, successor.Key);
                            NBStreamExtensions.WriteVarInteger(data, successor.Value.Index);
                        }

                        // A null entry fails the string pattern and throws NotSupportedException.
                        foreach (object value in state.Values) {
                            if (value is string text)
                                NBStreamExtensions.WriteString(data, text);
                            else
                                throw new NotSupportedException("E3345-02: item type [" + value?.ToString() + "] was not serializable.");
                        }
                    }

                    // Both streams are rewound first, because CopyTo starts from the current
                    // Position.
                    header.Position = 0L;
                    header.CopyTo(output);
                    data.Position = 0L;
                    data.CopyTo(output);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Depth is the number of key characters consumed when this state branches, and Prefix
        /// holds the characters leading to it from its parent's branch point.
        /// </summary>
        private class State {
            public List<string> Values;

            public int Depth { get; }

            public int Index { get; }

            public IDictionary<char, State> Successors { get; set; }

            public string Prefix { get; set; }

            public long Address { get; set; }

            /// <summary>
            /// Registers the state with the generator before the object initializer sets Successors
            /// and Values, so a parent always gets a higher Index than its children.
            /// </summary>
            public State(StringTrieGenerator parent, int depth) {
                Depth = depth;
                Index = parent.AddState(this);
                Values = new List<string>();
            }
        }

        private class ItemList : List<KeyValuePair<string, string>> {
        }

        /// <summary>
        /// Carries the grouped children and terminal values from GetSuccessors to CreateState.
        /// </summary>
        private class SuccessorInfo {
            public IDictionary<char, State> Successors;

            public List<string> Values;
        }
    }
}
