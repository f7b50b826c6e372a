/*
 * Presents one local file as dynamic stream content. The constructor requires the file to exist
 * and records its size, and when the state cache holds a digest taken at the file's current
 * last-write time it adopts that digest; the file itself is opened only when the base class asks
 * for the stream. When the base class reports a computed digest, SetDigest stores it in the cache,
 * so later instances for an unchanged file report it as OriginalDigest.
 */
using DORLERIA.Content;
using DORLERIA.Streams;
using Common;
using System;
using System.IO;
using System.Security.Cryptography;

namespace DORLERIA.Local
{
    public class LocalStreamContent : DynamicStreamContent, IProvideChangeTime
    {
        private readonly string _path;
        private Stream _stream;
        private LocalStateData _lsd;

        /// <summary>
        /// Incarnation and ChangeTime read the file's times from disk on every access, so they
        /// follow changes made after construction.
        /// </summary>
        public DateTime Incarnation
        {
            get
            {
                return System.IO.File.GetCreationTimeUtc(_path);
            }
        }

        public DateTime ChangeTime
        {
            get
            {
                return System.IO.File.GetLastWriteTimeUtc(_path);
            }
        }

        protected override bool KeepWhenPinned => false;

        public override byte[] OriginalDigest
        {
            get
            {
                // A digest adopted from the cache at construction takes precedence over the base
                // class value.
                return _lsd == null ? base.OriginalDigest : _lsd.Digest;
            }
        }


        public LocalStreamContent(string path)
        {
            _path = Path.GetFullPath(path);
            if (!File.Exists(_path))
            {
                throw new FileNotFoundException("E2506-07: local file was not found.", _path);
            }

            LocalStateData lsd;
            FileInfo fi = new FileInfo(_path);
            if (LocalStateCache.Instance.Lookup(path, out lsd) && lsd.ChangeTime == fi.LastWriteTimeUtc)
            {
                _lsd = lsd;
            }

            // set size of content -- the actual content is loaded lazily
            QueueEvent(new SetFileSizeEvent(fi.Length));
        }

        protected override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(LocalStreamContent));

        public override string ToString()
        {
            return this.GetType().Name + "(" + ID.ToString() + ")";
        }

        protected override Stream AcquireStream()
        {
            // One read stream is opened on demand and reused until CloseStream disposes it.
            if (_stream == null)
            {
                _stream = File.OpenRead(_path);
            }
            return _stream;
        }

        protected override void CloseStream()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.CloseStream();
            base.Dispose(disposing);
        }

        protected override void SetDigest(DigestCompletedEvent e)
        {
            base.SetDigest(e);

            var fi = new FileInfo(_path);
            LocalStateCache.Instance.Update(_path, fi.LastWriteTimeUtc, e.Digest);
        }

        protected override bool ShouldCountReader(MultiplexReadStream reader) => true;
    }
}
