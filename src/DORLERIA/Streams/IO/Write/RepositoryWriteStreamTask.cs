/*
 * Writes one source stream into the local stream repository as a single segment and reports its
 * metadata. WorkAsync first hashes the whole source to get a content key. It then copies the
 * source through a chain of write streams into a temporary file: a digest of the plain input,
 * optional compression, optional protection given that content key, and a digest of the stored
 * bytes. CascadeUnwind closes the chain in order and fills the segment data from both digests. The
 * file is then installed, and the key the repository returns must match the stored-bytes digest;
 * Complete reports the outcome and deletes the temporary file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Read;
using Security.Streams;

namespace DORLERIA.Streams.IO.Write
{

    internal class RepositoryWriteStreamTask : RepositoryWriteSectionTask
    {
        /// <summary>
        /// Both the temporary file name and the open file are created on first use, so a task that
        /// fails early may create neither.
        /// </summary>
        private readonly Lazy<Stream> _destination;
        private readonly Lazy<string> _temporaryfilename;

        public RepositoryWriteStreamTask(RepositoryWriter parent, Stream source, StreamSection section, SegmentFormat format, ProtectionParameters protection, CompressionMethod compression)
            : base(section)
        {
            this.Parent = parent;
            this.Source = source;
            this.Compression = compression;
            // A null argument becomes a fresh ProtectionParameters, so Protection is never null
            // inside this class.
            this.Protection = protection ?? new ProtectionParameters();
            this.Format = format;


            _destination = new Lazy<Stream>(ValidateDestination);
            _temporaryfilename = new Lazy<string>(ValidateTemporaryFileName);
        }

        protected CompressionMethod Compression { get; }

        private Stream CompressStream { get; set; }

        protected Stream Destination => _destination.Value;

        protected SHA256DigestWriteStream DestinationDigestStream { get; private set; }

        protected SegmentFormat Format { get; }

        protected bool IsDigestComputationRequired => true;

        protected RepositoryWriter Parent { get; }

        protected SHA256DigestWriteStream PrecomputedDigestStream { get; private set; }




        protected byte[] PrecomputedDigest { get; private set; }

        protected ProtectionParameters Protection { get; }

        protected Stream ProtectStream { get; private set; }

        protected Stream Source { get; }

        private SHA256DigestWriteStream SourceDigestStream { get; set; }

        protected string TemporaryFileName => _temporaryfilename.Value;


        /// <summary>
        /// The local repository is looked up again on every access.
        /// </summary>
        protected ILocalStreamRepository LSR => (ILocalStreamRepository)Manager.GetStreamRepository(".", null);


        public override string ToDebugString(int depth = 0)
        {
            return base.ToDebugString(depth) + "\n" + Common.ObjectDebugFormatter.ToDebugString(
                new
                {
                    this.Section,
                    Source = this.Source.ToString(),
                    this.ContentOffset,
                    this.Format,
                    this.Compression,
                    this.Protection
                });
        }

        private string ValidateTemporaryFileName()
        {
            string result = LSR.GetTemporaryFile();
            return result;
        }

        private Stream ValidateDestination()
        {
            Stream destination;
            // FileMode.Truncate requires the file to exist, so this relies on GetTemporaryFile
            // having created it; the file opens empty for reading and writing.
            destination = File.Open(TemporaryFileName, FileMode.Truncate, FileAccess.ReadWrite);
            return destination;
        }

        /// <summary>
        /// Disposes every layer still held; CascadeUnwind sets the layers it has already closed to
        /// null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            CompressStream?.Dispose();
            ProtectStream?.Dispose();
            SourceDigestStream?.Dispose();
            DestinationDigestStream?.Dispose();
            Destination.Dispose();
        }

        public override void Begin()
        {
            Task.Factory.StartNew(() => WorkAsync().
                ContinueWith(Complete));
        }

        private async Task WorkAsync()
        {

            byte[] contentkey = null;

            if (IsDigestComputationRequired)
            {
                // The content key is the SHA-256 of the plain source, computed in its own pass
                // before anything is written.
                contentkey = await ComputeDigest();
            }

            Stream cascade = CascadeCreate(contentkey);

            // The digest pass left Source at its end, so it is rewound.
            Source.Position = 0;
            await Source.CopyToAsync(cascade);

            // The chain is unwound before Destination is flushed, because the compressing layer
            // writes its final bytes when it is disposed.
            SegmentData sdata = CascadeUnwind();
            Result.AddSegment(sdata);

            await Destination.FlushAsync();
            // Destination is rewound so the install reads the written bytes from the beginning.
            Destination.Position = 0;

            var installresult = await LSR.InstallStreamAsync(Destination);

            // The key the repository computes for the installed file must equal the digest of the
            // bytes written, or the task fails.
            Check(
                Common.ByteArrayComparer.CompareS(
                sdata.StreamKey,
                installresult.StreamKey) == 0,
                "E4539-13: repository write digest mismatch.");
        }

        private void Complete(Task task)
        {
            SetComplete(task.Exception);
            // Cleanup runs after SetComplete and closes the file before deleting it; a failed
            // delete only logs a warning.
            Cleanup();
        }

        private void Cleanup()
        {
            if (_destination.IsValueCreated)
            {
                _destination.Value.Dispose();
            }
            if (_temporaryfilename.IsValueCreated)
            {
                try
                {
                    File.Delete(_temporaryfilename.Value);
                }
                catch (Exception oops)
                {
                    Warning(true, "W4539-12: failed to delete temporary file: " + oops.Message, oops);
                }
            }
        }

        private async Task<byte[]> ComputeDigest()
        {
            byte[] result;
            using (SHA256DigestWriteStream ds = new SHA256DigestWriteStream())
            {
                Source.Position = 0;
                await Source.CopyToAsync(ds);
                result = ds.GetDigest();
            }
            return result;
        }

        private Stream CascadeCreate(byte[] contentkey)
        {
            Stream cascade = Destination;

            // Layers are added from the file outward, so written data passes through them in
            // reverse order: source digest, compression, protection, destination digest, then the
            // file.
            cascade = DestinationDigestStream = new SHA256DigestWriteStream(cascade);

            if ((Protection?.Method ?? ProtectionMethod.None) != ProtectionMethod.None)
            {
                // The protection receives the content key computed from the plain source.
                var protection = CreateProtection(contentkey);
                cascade = ProtectStream = ProtectorFactory.Open(cascade, protection);
            }

            if (CompressionMethod.None != Compression)
            {
                cascade = CompressStream = CreateCompressStream(Compression, cascade);
            }

            // The outermost digest sees the plain input and counts its length.
            cascade = SourceDigestStream = new SHA256DigestWriteStream(cascade);

            return cascade;
        }

        private SegmentData CascadeUnwind()
        {
            // The segment records the file section this source came from, along with its format
            // and methods.
            SegmentData sdata = new SegmentData()
            {
                FileOffset = Section.Offset,
                FileLength = Section.Length,
                Compression = Compression,
                Protection = Protection?.Method ?? ProtectionMethod.None,
                Format = Format
            };

            // Compression is closed before protection, so its trailing bytes still pass through
            // the protector and reach the destination digest.
            CompressStream?.Dispose();
            CompressStream = null;

            ProtectStream?.Dispose();
            ProtectStream = null;

            long contentlength;
            if (null != SourceDigestStream)
            {
                // The content key is the digest of the plain input, the same bytes the pre-pass
                // hashed.
                sdata.ContentKey = StreamKeyManager.Intern(SourceDigestStream?.GetDigest());
                contentlength = SourceDigestStream.GetComputedLength();
                SourceDigestStream.Dispose();
                SourceDigestStream = null;
            }
            else
            {
                contentlength = this.Source.Length;
            }
            // Empty input is rejected, so a segment always holds at least one byte of content.
            Check(0 < contentlength);

            long streamlength;
            if (null != DestinationDigestStream)
            {
                // The stream key is the digest of the bytes as stored, after compression and
                // protection.
                sdata.StreamKey = DestinationDigestStream.GetDigest();
                streamlength = DestinationDigestStream.Length;
                DestinationDigestStream.Dispose();
                DestinationDigestStream = null;
            }
            else
            {
                streamlength = Destination.Length;
            }
            Check(sdata.StreamKey != null);

            // The stored length is taken from the file itself.
            sdata.StreamLength = Destination.Length;
            sdata.ContentLength = contentlength;
            sdata.ContentOffset = ContentOffset;
            return sdata;
        }

        private ProtectionParameters CreateProtection(byte[] contentkey)
        {
            ProtectionParameters p = new ProtectionParameters()
            {
                Method = this.Protection.Method,
                ContentKey = contentkey
            };
            return p;
        }

        private Stream CreateCompressStream(CompressionMethod compression, Stream cascade)
        {
            Stream result;

            switch (compression)
            {
                case CompressionMethod.GZIP:
                    // leaveOpen is true, so closing the compressor leaves the protection and
                    // digest layers beneath it open.
                    result = new GZipStream(cascade, CompressionMode.Compress, true);
                    break;
                default:
                    // Any method except GZIP fails here; None never reaches this switch, because
                    // CascadeCreate skips compression for it.
                    throw new NotSupportedException("E4259-18: compression method " + compression.ToString() + " was not supported.");
            }
            return result;
        }
    }
}
