/*
 * Reads a range of a repository segment through the local stream cache, downloading the stream
 * first when the cache does not hold it. Begin checks the cache with Head. On a miss it raises a
 * download request on the I/O context, whose answer supplies the candidate repositories and
 * security, and locations are tried one at a time until a download succeeds or none remain.
 * ReadBegin then layers decryption and decompression over the cached stream as the segment
 * requires, skips ahead to ContentOffset, and reads asynchronously until Length bytes have
 * arrived. The layered streams are disposed after the last read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

using Common;
using Security.Context;
using Security.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Exceptions;
using DORLERIA.Repositories;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadStreamTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadStreamTask(RepositorySegment rseg, long contentoffset, byte[] buffer, int offset, int count)
            : base(rseg.ContentOffset+contentoffset, buffer, offset, count)
        {
            Segment = rseg ?? throw new ArgumentNullException(nameof(rseg));

            Check(rseg.StreamKey != null,
                "E4304-03: stream-key required.");
        }


        protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryDownloadTraceFlag));

        /// <summary>
        /// Offsets are printed in hex, so a stream offset of 4096 appears as 001000.
        /// </summary>
        public override string ToDebugString(int depth) => 
            "RepositoryReadStream("+this.ID+", "+this.StreamKey.To20String()+
            ", ["+Segment.StreamOffset.ToString("X6") + ".." + Segment.StreamLength.ToString("X6") + 
            "], <" + ContentOffset.ToString("X5") + ".." + (ContentOffset + Segment.ContentLength).ToString("X5") + 
            ">, " + Length.ToString("X6") +
            ")";


        public override void Begin()
        {
            try
            {
                // A cached stream is read at once; the download path also ends in ReadBegin once a
                // download succeeds.
                if (!Manager.LocalStreamCache.Head(StreamKey))
                {
                    DownloadRequestTrigger();
                }
                else
                {
                    ReadBegin();
                }
            }
            catch (Exception oops)
            {
                // This also catches the RepositoryRequiredException that DownloadTryNext throws
                // when the request yields no location at all.
                SetComplete(oops);
            }
        }
              
        private void DownloadRequestTrigger()
        {
            var evargs = CIO.TriggerDownloadRequest2(this.StreamKey);
            // The locator list and security are kept so that later retries use the same
            // candidates.
            DownloadLocations = evargs.Repositories;
            DownloadSecurity = evargs.Security;
            DownloadTryNext();
        }

        private void DownloadTryNext()
        {
            Check(null != CIO);
            // Locations are tried through GetNext; when none remain the exception reaches the
            // caller's handler.
            IRepositoryLocator location = DownloadLocations.GetNext();

            if (null != location)
            {
                RepositoryDownloadStreamTask task = new RepositoryDownloadStreamTask(location, this.Segment.StreamKey, DownloadSecurity);
                // The download task is registered with the context before it starts.
                CIO.RegisterTask(task);
                task.Start().ContinueWith(DownloadCompleted);
            }
            else
            {
                throw new RepositoryRequiredException("E4305-02: download location unavailable.");
            }
        }

        private void DownloadCompleted(Task<RepositoryReadResult> task)
        {
            Exception error = task.Exception;
            
            if (null != error)
            {
                try
                {
                    // On failure the next location is tried; a successful download goes on to
                    // ReadBegin.
                    DownloadTryNext();
                }
                catch (RepositoryRequiredException)
                {
                    // No location remains; the last download's error is the cause.
                    SetComplete(error);
                }
                catch (Exception oops)
                {
                    SetComplete(oops);
                }
            }
            else
            {
                ReadBegin();
            }
        }

        protected RepositoryLocatorList DownloadLocations { get; private set; }

        protected ISecurityContext DownloadSecurity { get; private set; }

        protected Stream ProtectStream { get; private set; }

        protected Stream CompressStream { get; private set; }

        protected Stream Source { get; private set; }

        protected DORLERIA.Streams.Segments.RepositorySegment Segment { get; }

        protected byte[] StreamKey => Segment.StreamKey;

        protected CompressionMethod Compression => Segment.Compression;

        private void ReadBegin()
        {
            try
            {
                // Source must still be unset, so ReadBegin runs only once per task.
                Check(null == Source);

                Stream cascade =
                Source = Manager.LocalStreamCache.Get(Segment.StreamKey);

                if (null != Segment.Protection)
                {
                    var protection = this.Segment.Protection;
                    // The protector receives the segment's range within the stored stream, as an
                    // offset and a length.
                    StreamRange range = new StreamRange()
                    {
                        Offset = Segment.StreamOffset,
                        Length = Segment.StreamLength
                    };
                    cascade = ProtectStream = ProtectorFactory.Open(cascade, protection, range);
                }

                if (CompressionMethod.None != Compression)
                {
                    // Decompression sits outside decryption, so stored bytes are decrypted first
                    // and then decompressed; this undoes the write chain, which compresses before
                    // it protects.
                    cascade = this.CompressStream = CreateDecompressStream(cascade);
                }


                // A decompressing stream can't seek, so the bytes before ContentOffset are read
                // and discarded; an offset of 1000 copies 1000 decompressed bytes into the null
                // stream.
                if (0 < ContentOffset)
                {
                    NullWriteStream nws = NullWriteStream.Instance;
                    cascade.CopySection(nws, ContentOffset);
                }
                ReadStart(cascade);
            }
            catch (Exception oops)
            {
                Warning(this.ShowWarnings, "M4291-07: repository reading error [" + oops.GetType().Name + "]:", oops);
                SetComplete(oops);
            }
        }

        private void ReadStart(Stream cascade)
        {
            // Each read asks only for what remains: after 300 of 1000 bytes it reads up to 700
            // bytes into BufferOffset + 300.
            Check((Result.Bytes < Length));
            cascade.BeginRead(Buffer, BufferOffset + Result.Bytes, Length - Result.Bytes, (ar) => ReadCompleted(ar), cascade);
        }

        private void ReadCompleted(IAsyncResult ar)
        {
            Stream cascade;
            Exception oops = null;
            bool branch = false;

            try
            {
                cascade = (Stream)(ar.AsyncState);
                int n = cascade.EndRead(ar);
                // A zero-byte read means the stream ended before Length bytes arrived; it fails
                // the task instead of looping.
                Check(0 < n, "E4315-06: expected non-zero number of bytes.");
                Check(Result.Bytes + n <= Length);

                Result.Bytes += n;

                if (Result.Bytes < Length)
                {
                    // branch marks that another read is pending, so this call must not complete
                    // the task.
                    ReadStart(cascade);
                    branch = true;
                }
                else
                {
                    // The outer layers are disposed before the cached source stream.
                    this.CompressStream?.Dispose();
                    this.ProtectStream?.Dispose();
                    Source.Dispose();
                }
            }
            catch (Exception other)
            {
                oops = other;
            }

            if (!branch)
            {
                SetComplete(oops);
            }
        }

        private Stream CreateDecompressStream(Stream cascade)
        {
            Stream result;

            switch (Compression)
            {
                case CompressionMethod.GZIP:
                    // leaveOpen is true, so disposing the GZip stream leaves the inner stream
                    // open; this is why each layer is disposed separately.
                    result = new GZipStream(cascade, CompressionMode.Decompress, true);
                    break;
                default:
                    // Only GZIP is handled; any other method except None fails the read.
                    throw new NotSupportedException("E4259-18: compression method " + Compression.ToString() + " was not supported.");
            }
            return result;
        }
    }
}
