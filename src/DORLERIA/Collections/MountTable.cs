/*
 * Holds a mount table in memory and converts it to and from text lines. MountTable indexes records
 * by their validated mount path. It also keeps the comment lines and records in file order in one
 * sequence list, and each record stores its index in that list, so writing the table back keeps
 * the original layout. Removed records, and superseded ones when a subclass keeps them, become
 * comment lines in the sequence. MountTableSerializer reads lines into a table, skipping with a
 * warning any line it cannot parse or insert, and writes a table back line by line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using System.IO;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using Common.Collections;
using DORLERIA.Validation;
using DORLERIA.Collections;

namespace DORLERIA.Collections
{
    /// <summary>
    /// A mount table. Contains mount records that map a collection to a mount path,
    /// together with the comment lines of the table.
    /// </summary>
    public class MountTable
    {
        /// <summary>
        /// Records keyed by the normalized mount path, which is at most one per path.
        /// </summary>
        readonly Dictionary<string, MountTableRecord> _table;
        /// <summary>
        /// Every record's Sequence value is its index here, and indexes never shift because entries
        /// are replaced and never removed.
        /// </summary>
        readonly List<object> _sequence; // lines and records

        public int Count => _table.Count;

        public IEnumerable<MountTableRecord> Records => GetRecords();

        internal IEnumerable<string> Lines => GetLines();
        
        /// <summary>
        /// False here, so a second record for a path overwrites the first in place; subclasses may
        /// return true.
        /// </summary>
        protected virtual bool KeepSuperseeded => false;

        public MountTable()
        {
            _table = new Dictionary<string, MountTableRecord>();
            _sequence = new List<object>();
        }

        public MountTable(IEnumerable<MountTableRecord> records)
            : this()
        {
            foreach (var mr in records)
            {
                Insert(mr);
            }
        }

        /// <summary>
        /// Inserts a copy of a record. A record with the same mount path is replaced at its sequence position,
        /// or, when superseded records are kept, commented out and the new record is appended.
        /// </summary>
        public void Insert(MountTableRecord record)
        {
            // The copy is what gets stored and given a sequence index, so the caller's record is
            // never changed.
            record = record.Clone();

            // Both validations run before the lock, so an invalid record changes nothing.
            var mpath = ValidateMountPath(record.MountPath); // throws
            CollectionUriValidator.ValidateCollectionURI(record.CollectionURI); // throws

            lock (_table)
            {
                MountTableRecord r;
                bool append = true;

                if (_table.TryGetValue(mpath, out r))
                {
                    // With the default setting, loading "/a x" and then "/a y" leaves one line,
                    // for y, at the position where x was.
                    append = KeepSuperseeded;
                }

                if (append)
                {
                    // With superseded records kept, the old line becomes a comment and the new
                    // record goes to the end.
                    if (r != null) _sequence[r.Sequence] = "# " + EncodeRecord(r);
                    record.Sequence = _sequence.Count;
                    _sequence.Add(record);
                }
                else
                {
                    record.Sequence = r.Sequence;
                    _sequence[record.Sequence] = record;
                }
                // The key is the normalized path, while the record keeps its MountPath as given.
                _table[mpath] = record;
            }
        }

        /// <summary>
        /// Returns false and logs a warning when no record has that path.
        /// </summary>
        public bool Remove(string mountpath)
        {
            bool removed = false;

            mountpath = ValidateMountPath(mountpath);
            lock (_table)
            {
                MountTableRecord record;
                if (_table.TryGetValue(mountpath, out record))
                {
                    _table.Remove(mountpath);
                    // The record's line stays in the sequence as a comment, so a saved table still
                    // shows it.
                    _sequence[record.Sequence] = "# " + EncodeRecord(record);
                    removed = true;
                }
                else
                {
                    Log.Warning("W4533-09: attempt to remove non-existing mount " + mountpath.Quote() + ".");
                }
            }
            return removed;
        }

        /// <summary>
        /// Comment lines are kept in sequence order but are never parsed.
        /// </summary>
        public void LoadComment(string line)
        {
            lock (_table)
            {
                _sequence.Add(line);
            }
        }

        public void LoadRecord(MountTableRecord record)
        {
            Insert(record);
        }

        private string EncodeRecord(MountTableRecord record)
        {
            return MountTableSerializer.EncodeRecord(record);
        }

        /// <summary>
        /// Throws for a path with no segments or with a segment that fails file-name validation. An
        /// argument that is not already in rooted form is only logged with a warning, and its
        /// normalized form is returned.
        /// </summary>
        public static string ValidateMountPath(string argument)
        {
            var parsed = PathBuilder.Parse(argument).ToArray();
            string valid;

            if (parsed.Length == 0)
            {
                throw new ArgumentException("E4533-07: non-empty mount-path required.");
            }
            if (!parsed.All(NameValidation.ValidateFileName))
            {
                throw new ArgumentException("E4533-08: mount-path " + argument.Quote() + " contains invalid characters.");
            }
            if ((valid = parsed.ToRootedPath()) != argument)
            {
                Log.CreateWarning().WithHeader("W4534-03: @ValidateMountPath: argument/result mismatch:").WithFormattedData(new { argument, valid }).WithStackTrace().Submit();
            }
            return valid;
        }

        /// <summary>
        /// Returns a copied list, so callers can enumerate it without holding the lock.
        /// </summary>
        private IEnumerable<MountTableRecord> GetRecords()
        {
            lock (_table)
            {
                return _table.Values.ToList();
            }
        }

        /// <summary>
        /// Records are encoded on each call, so the lines reflect the records' current values.
        /// </summary>
        private IEnumerable<string> GetLines()
        {
            List<string> records = new List<string>();

            lock (_table)
            {
                foreach (var item in _sequence)
                {
                    if (item is string)
                    {
                        records.Add((string)item);
                    }
                    else if (item is MountTableRecord)
                    {
                        records.Add(MountTableSerializer.EncodeRecord((MountTableRecord)item));
                    }
                }
            }
            return records;
        }
    }

    /// <summary>
    /// Reads and writes a mount table as lines of text.
    /// </summary>
    public class MountTableSerializer
    {
        /// <summary>
        /// Reads lines in order: blank lines are dropped, lines starting with "#" are kept as
        /// comments, and all others are parsed as records.
        /// </summary>
        public MountTable Load(Stream content)
        {
            string line;
            MountTable table = new MountTable();

            // The final argument leaves the caller's stream open after reading, and the encoding
            // is taken from a byte order mark when one is present.
            using (var stream = new StreamReader(content, Encoding.UTF8, true, 4096, true))
            {
                while ((line = stream.ReadLine()) is string)
                {
                    if (0 < (line = line.Trim()).Length)
                    {
                        if (line.StartsWith("#"))
                        {
                            table.LoadComment(line);
                        }
                        else
                        {
                            var record = ParseRecord(line);

                            if (record != null)
                            {
                                try
                                {
                                    // Insert validation errors, such as a missing collection URI,
                                    // are logged and that line is skipped instead of failing the
                                    // load.
                                    table.LoadRecord(record);
                                }
                                catch (Exception ex)
                                {
                                    Log.CreateWarning().WithHeader("W4372-15: DORLERIA mount table parsing error ignored: " + ex.Message).WithExceptionData(ex).Submit();
                                }
                            }
                        }
                    }
                }
            }
            return table;
        }

        public void Save(MountTable table, Stream content)
        {
            // Also leaves the caller's stream open; disposing the writer flushes the lines.
            using (var stream = new StreamWriter(content, Encoding.UTF8, 4096, true))
            {
                foreach (var line in table.Lines)
                {
                    stream.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Writes the mount path, then the collection URI, then an optional "-u" user and one "-r"
        /// option per repository, for example "-r r1 -r r2" for two repositories.
        /// </summary>
        public static string EncodeRecord(MountTableRecord record)
        {
            // The path is validated again here, so encoding a record with an invalid path throws.
            string texts = QuoteIfNecessary(MountTable.ValidateMountPath(record.MountPath)) + " " + record.CollectionURI;

            if (record.UserName is string username)
            {
                texts += " -u " + QuoteIfNecessary(username);
            }
            if (record.Repositories is IEnumerable<string> repositorylist)
            {
                texts += " " + repositorylist.Select(u => "-r " + u).ToSeparatorList(" ");
            }
            return texts;
        }

        /// <summary>
        /// Only arguments that contain a space are quoted, so simple paths stay bare.
        /// </summary>
        private static string QuoteIfNecessary(string argument)
        {
            return argument.Contains(' ') ? argument.Quote() : argument;
        }

        /// <summary>
        /// Parses a record from a line from the mount table file. Starts with the mount-path argument and
        /// the collection argument, followed by "-r" repository location and "-u" user name options.
        /// </summary>
        /// <param name="line">Single line from mount table content file.</param>
        /// <returns>The parsed record, or null when the line cannot be parsed.</returns>
        MountTableRecord ParseRecord(string line)
        {
            MountTableRecord record;
            string[] arguments;

            try
            {
                arguments = new CommandTokenizer().Split(line);
                record = new MountTableRecord();
                // two positional arguments 
                record.MountPath = arguments.FirstOrDefault();
                record.CollectionURI = arguments.Skip(1).FirstOrDefault();

                // State 1 expects an option name, state 2 takes the next token as a repository
                // location, and state 3 takes it as the user name.
                int tokenstate = 1;

                for (int i = 2; i < arguments.Length; i++)
                {
                    string token = arguments[i];

                    switch (tokenstate)
                    {
                        case 1:
                            switch (token)
                            {
                                case "-r":
                                    tokenstate = 2;
                                    break;
                                case "-u":
                                    tokenstate = 3;
                                    break;
                                default:
                                    // An unknown option fails the whole line, and the catch below
                                    // turns that into a null record.
                                    throw new ArgumentException("E4372-16: DORLERIA mount record argument " + token.Quote() + ".");
                            }
                            break;
                        case 2:
                            // The list is created on the first "-r", so a record without
                            // repositories keeps a null list.
                            record.Repositories = record.Repositories ?? new List<string>();
                            record.Repositories.Add(token);
                            tokenstate = 1;
                            break;
                        case 3:
                            record.UserName = token;
                            tokenstate = 1;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.CreateWarning().WithHeader("W4372-15: DORLERIA mount table parsing error ignored: " + ex.Message).WithExceptionData(ex).Submit();
                // A null record makes Load skip this line.
                record = null;
            }
            return record;
        }
    }
}
