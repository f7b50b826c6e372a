/*
 * Reads the byte table produced by StringTrieGenerator.GenerateTable and answers lookups by
 * walking the serialized trie inside a MemoryStream. The constructor loads the header and the
 * offset of each state. ReadState then seeks to a state, decodes its prefix and counts, and leaves
 * the stream at the successor pairs. ReadSuccessor scans those pairs, and ReadValues skips past
 * them to reach the value strings. These steps share the stream position and the current-state
 * properties, so Lookup and ValidateAllNames hold _lockobj while walking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.CodeGeneration {
    public class StringTrieTableReader {
        private readonly Lazy<string[]> _allnames;
        private readonly int[] _index;
        private readonly object _lockobj = new object();

        public int NumberOfStates { get; }

        public int InitialState { get; }

        public int TransitionBase { get; }

        public string Prefix { get; private set; }

        public MemoryStream Transitions { get; }

        public int NumberOfSuccessors { get; private set; }

        public int NumberOfValues { get; private set; }

        protected ReadingState RState { get; private set; }

        public int CurrentState { get; private set; }

        public StringTrieTableReader(Stream source) {
            Transitions = new MemoryStream();
            source.CopyTo(Transitions);
            Transitions.Position = 0L;
            NumberOfStates = ReadInt32();
            InitialState = ReadInt32();
            // The header is two int32 values plus one per state; for example, 3 states give a base
            // of 8 + 12 = 20 bytes.
            TransitionBase = 8 + 4 * NumberOfStates;
            _index = new int[NumberOfStates];
            for (var i = 0; i < NumberOfStates; i++)
                _index[i] = ReadInt32();
            // All values are collected only once, on the first ReadAll.
            _allnames = new Lazy<string[]>(ValidateAllNames);
            ReadState(InitialState);
        }

        public StringTrieTableReader(byte[] data) : this(new MemoryStream(data)) {
        }

        /// <summary>
        /// offset counts how many characters of the current Prefix have been matched. After a
        /// transition it is set to 1, because the successor's Prefix starts with the character that
        /// selected it. ToArray runs inside the lock because ReadValues reads the shared stream
        /// lazily.
        /// </summary>
        public IEnumerable<string> Lookup(string argument) {
            lock (_lockobj) {
                var length = argument.Length;
                var offset = 0;
                ReadState(InitialState);
                for (var i = 0; i < length; i++) {
                    var c = argument[i];
                    if (offset < Prefix.Length) {
                        if (c != Prefix[offset])
                            return new string[0];
                        offset++;
                    } else {
                        var successor = ReadSuccessor(c);
                        if (successor < 0)
                            return new string[0];
                        ReadState(successor);
                        offset = 1;
                    }
                }

                // Input that ends partway through a merged prefix matches no key.
                if (offset < Prefix.Length)
                    return new string[0];
                return ReadValues().ToArray();
            }
        }

        public IEnumerable<string> ReadAll() => _allnames.Value;

        private void ReadState(int index) {
            Transitions.Position = TransitionBase + _index[index];
            Prefix = NBStreamExtensions.ReadString(Transitions);
            NumberOfSuccessors = NBStreamExtensions.ReadVarInt32(Transitions);
            NumberOfValues = NBStreamExtensions.ReadVarInt32(Transitions);
            RState = ReadingState.Initial;
            CurrentState = index;
        }

        /// <summary>
        /// Scans the pairs linearly and stops right after a match. When nothing matches, the stream
        /// is left after the last pair.
        /// </summary>
        private int ReadSuccessor(char argument) {
            var result = -1;
            if (RState == ReadingState.Initial) {
                for (var i = 0; i < NumberOfSuccessors; i++) {
                    var key = NBStreamExtensions.ReadVarInt32(Transitions);
                    var state = NBStreamExtensions.ReadVarInt32(Transitions);
                    if (key == argument) {
                        result = state;
                        break;
                    }
                }
            }

            return result;
        }

        private IEnumerable<string> ReadValues() {
            // No successor key is ever '\0', so this call reads through every pair and leaves the
            // stream at the first value string.
            ReadSuccessor('\0');
            for (var i = 0; i < NumberOfValues; i++)
                yield return NBStreamExtensions.ReadString(Transitions);
        }

        /// <summary>
        /// Visits every state in index order and gathers the values of each.
        /// </summary>
        private string[] ValidateAllNames() {
            var names = new List<string>();
            lock (_lockobj) {
                for (var i = 0; i < NumberOfStates; i++) {
                    ReadState(i);
                    foreach (var name in ReadValues())
                        names.Add(name);
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Decoded with BitConverter, the same encoding the generator used for the header integers.
        /// </summary>
        private int ReadInt32() {
            var buffer = NBStreamExtensions.ReadBuffer(Transitions, 4L);
            return BitConverter.ToInt32(buffer, 0);
        }

        protected enum ReadingState {
            Initial = 0,
            Successors = 1,
            Values = 2
        }
    }
}
