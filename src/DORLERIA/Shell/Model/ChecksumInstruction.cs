/*
 * Computes a SHA-256 checksum for the file or directory tree named by one path and prints it to
 * the instruction context. Parse turns the tokens into options and a path. ExecuteAsync stats the
 * path, then either hashes a file's bytes directly or hashes a generated text listing of a
 * directory snapshot. It prints either a compact digest or the full result. While the listing is
 * built, stream contents can be queued in ContentQueue; they are re-hashed only after the output
 * is printed, so a content mismatch raises its error after the digest has already appeared.
 */
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Data;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Handles the "checksum" command; one instance holds the parsed options and the queue that
    /// links building a directory listing with checking contents afterwards.
    /// </summary>
    [CommandName("checksum")]
    public class ChecksumInstruction : InstructionModelAsync
    {
        /// <summary>
        /// Set from the first token that does not start with a dash; ExecuteAsync throws when it is
        /// still null.
        /// </summary>
        public PathSpecModel Path { get; set; }
        /// <summary>  Specify whether deleted files should be included.  </summary>
        public bool IncludeDeleted { get; set; }
        /// <summary>  Specify checksum output format.  </summary>
        public ChecksumFormat Format { get; set; }
        /// <summary>
        /// Filled by AccumulateCheckData only when ValidateContent is set, and drained in insertion
        /// order by ExecuteAsync after the digest is printed.
        /// </summary>
        private Queue<IStreamContent> ContentQueue { get; }
        /// <summary> Specify whether content-validity is checked. </summary>
        public bool ValidateContent { get; set; }

        /// <summary>  Construct instruction-model for "checksum" command. </summary>
        public ChecksumInstruction()
        {
            this.ContentQueue = new Queue<IStreamContent>();
        }

        /// <summary>  Parse command-tokens into instruction-model instance.  </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        public static ChecksumInstruction Parse(IEnumerable<string> tokens)
        {
            // Set by "-l" and consumed by the next path token, then reset, so "-l" affects only
            // the path that follows it; for "-l a", true is passed for a.
            var partIsRemote = false;
            var instance = new ChecksumInstruction();
            foreach (var token in tokens)
            {
                // Every dash token must be one of the listed options; an unknown one such as "-x"
                // throws at once.
                if (token.StartsWith("-"))
                {
                    switch (token)
                    {
                        case "-l":
                            partIsRemote = true;
                            break;

                        case "-c": // -c               ; Output compact digest.
                            instance.Format = ChecksumFormat.Compact;
                            break;

                        case "-cc":
                        case "--check-content":
                            instance.ValidateContent = true;
                            break;

                        default:
                            throw new ArgumentException($"E4522-02: option {token.Quote()} was not supported.");
                    }
                }
                else if (instance.Path == null)
                {
                    // Only the first non-option token becomes the path; later bare tokens match
                    // neither branch and are ignored.
                    instance.Path = new PathSpecModel(token, partIsRemote);
                    partIsRemote = false;
                }
            }
            return instance;
        }

        /// <param name="ic">  Managed/protected command-context-abstraction.  </param>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var nerrors = 0;
            if (this.Path == null)
            {
                throw new ArgumentException("E4938-19: path specification required.");
            }
            // Path.IsLocal selects the projector, and Stats returns the entry whose kind decides
            // between file and directory hashing.
            var fs = ic.GetProjector(this.Path.IsLocal, false);
            var rpath = this.Path.PathString;
            var entry = fs.Stats(rpath);
            // A path that Stats cannot find yields null, which maps to delete and so reaches the
            // not-found error, just like an entry that is itself marked deleted.
            var stream = entry?.Kind ?? Changes.Template.delete;
            ChecksumResult result;
            switch (stream)
            {
                case Changes.Template.file:
                    result = this.ChecksumFile(fs, rpath);
                    break;

                // Root and directory entries are both hashed through a snapshot listing rather
                // than through file bytes.
                case Changes.Template.root:
                case Changes.Template.directory:
                    result = this.ChecksumDirectory(fs, rpath);
                    break;

                default:
                    throw new FileNotFoundException("E4520-23: file not found.");
            }
            //  Write checksum output to instruction-context output stream.
            switch (this.Format)
            {
                // Compact prints only the digest through To20String; any other format, including
                // the default, prints the whole result with its counts.
                case ChecksumFormat.Compact:
                    ic.Print(DigestFormatter.To20String(result.Digest), LogSeverity.unspecified);
                    break;

                default:
                    ic.Print(result.ToDebugString(), LogSeverity.unspecified);
                    break;
            }

            //  Wait on enqueued stream checksums.
            while (0 < this.ContentQueue.Count)
            {
                await this.ChecksumContent(this.ContentQueue.Dequeue());
                nerrors++;
            }
            // The summary line appears only when at least one stream was checked, which needs
            // ValidateContent and a directory path.
            if (0 < nerrors)
            {
                ic.Print($"D5053-08: checked {nerrors} stream(s).", LogSeverity.unspecified);
            }
        }

        /// <summary>
        /// Hashes a single file opened through the projector; the stream is disposed before the
        /// result is returned.
        /// </summary>
        private ChecksumResult ChecksumFile(IFileSystemProjector fs, string rpath)
        {
            ChecksumResult result;
            // Opened with Open and Read, since the file is only read here.
            using (var stream = fs.OpenFile(rpath, FileMode.Open, FileAccess.Read))
            {
                result = this.ChecksumStream(stream);
            }
            return result;
        }

        private ChecksumResult ChecksumStream(Stream argument)
        {
            var result = new ChecksumResult();
            // The digester acts as a write sink: copying the input into it feeds the hash, and
            // GetDigest reads the result before the digester is disposed.
            using (var digester = new global::Security.Streams.SHA256DigestWriteStream(null))
            {
                argument.CopyTo(digester);
                result.Format = "SHA-256";
                result.Digest = digester.GetDigest();
                result.NumberOfBytes = argument.Length;
                result.NumberOfFiles = 1;
            }
            return result;
        }

        /// <summary>
        /// Builds a UTF-8 text listing of the snapshot in memory and hashes that text, so the
        /// digest depends on kinds, names, content digests and element order.
        /// </summary>
        private ChecksumResult ChecksumDirectory(IFileSystemProjector fs, string rpath)
        {
            var result = new ChecksumResult();
            // The writer is told to leave the memory stream open (last argument true) so the
            // stream can still be rewound and hashed after the writer is flushed.
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream, Encoding.UTF8, 65536, true))
            {
                this.AccumulateCheckData(result, writer, fs.IO.GetSnapshot(rpath));
                // Flush moves buffered text into the stream, and the position is set back to zero
                // before ToSHA256 is called, so the stream is read from its start.
                writer.Flush();
                stream.Position = 0;
                result.Format = "SHA-256(U4314-03)";
                result.Digest = stream.ToSHA256();
                // In verbose mode the exact hashed text is logged, showing what the directory
                // digest was computed over.
                if (this.Verbose)
                {
                    Log.CreateDebug()
                        .WithHeader("M4314-05: checksum directory text-stream:")
                        .WithData(Encoding.UTF8.GetString(stream.ToArray()))
                        .Submit();
                }
            }
            return result;
        }

        /// <summary> This method impl. makes the directory checkum. </summary>
        private void AccumulateCheckData(ChecksumResult result, StreamWriter writer, Changes.IChangeContainer container)
        {
            // Writes one line per change, made of its kind and name plus the Base32 content digest
            // for stream contents, then wraps the surviving children in braces. For a directory a
            // holding file b, the text is a's line, "{", b's line with its digest, "}", each
            // ending in a newline. A container that is not a Change writes no line of its own,
            // only its children.
            var details = default(string);
            var containers = default(IEnumerable<Changes.Change>);
            switch (container)
            {
                case Changes.Change change:
                    // Only file and directory kinds are counted; other kinds still get a line.
                    switch (change.Kind)
                    {
                        case Changes.Template.file:
                            result.NumberOfFiles++;
                            break;

                        case Changes.Template.directory:
                            result.NumberOfDirectories++;
                            break;
                    }
                    details = $"{change.Kind.ToString()} {change.Name}";
                    switch (change.Content)
                    {
                        case IStreamContent content:
                            // A missing digest is computed once; if it is still missing, the whole
                            // checksum fails rather than writing a line without the content's
                            // hash.
                            if (content.OriginalDigest == null)
                            {
                                content.CalculateDigest();
                                if (content.OriginalDigest == null)
                                {
                                    throw new ArgumentException($"E2135-14: encountered stream with no digest, element {change.Name.Quote()}.");
                                }
                            }
                            details += $" {content.OriginalDigest.ToBase32()}";
                            // Content with an unknown size adds nothing to NumberOfBytes.
                            if (content.FileSize.HasValue)
                            {
                                result.NumberOfBytes += content.FileSize.Value;
                            }
                            // Queued content is re-read later in ExecuteAsync, after this
                            // listing's digest has been computed and printed.
                            if (this.ValidateContent)
                            {
                                this.ContentQueue.Enqueue(content);
                            }
                            break;
                    }
                    // Lines end in a plain "\n" on every platform, so the hashed text, and thus
                    // the digest, does not depend on the platform's newline.
                    writer.Write(details);
                    writer.Write("\n");
                    break;
            }
            containers = container.Elements;
            // Deleted children are skipped unless IncludeDeleted is set, which changes both the
            // counts and the digest.
            if (!this.IncludeDeleted)
            {
                containers = containers.Where(i => i.Kind != Changes.Template.delete);
            }
            // Braces are written only when at least one child remains after filtering, so a leaf
            // gets no empty braces.
            if (containers.Any())
            {
                writer.Write("{\n");
                foreach (Changes.Change change in containers)
                {
                    this.AccumulateCheckData(result, writer, change);
                }
                writer.Write("}\n");
            }
        }

        /// <summary> calculate file-stream-check </summary>
        private Task<ChecksumResult> ChecksumContent(IStreamContent content)
        {
            // Runs synchronously and wraps the result in a finished task; a digest that differs
            // from the stored one fails the command.
            var result = default(ChecksumResult);
            // GetContent supplies the stream, which is hashed the same way as a single file and
            // disposed right after.
            using (var stream = content.GetContent())
            {
                result = this.ChecksumStream(stream);
            }
            // Any nonzero comparison between the stored digest and the freshly computed one counts
            // as a mismatch.
            if (ByteArrayComparer.CompareS(content.OriginalDigest, result.Digest) != 0)
            {
                throw new Exceptions.DigestMismatchException($"E5053-09: stream {content.OriginalDigest.To7String()} content does not match its digest.");
            }
            return Task.FromResult(result);
        }
    }
}
