/*
 * Collects several source streams back to back in one temporary file, then installs that file once
 * in the local stream repository. The file is created the first time Stream is read. The install
 * runs the first time CacheResult is read, through Close or StreamKey, and IsClosed becomes true
 * from that point. Dispose closes and deletes the temporary file, but only if one was created.
 */
using System;
using System.IO;
using Common;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;

namespace DORLERIA.FileSystems.Aggregation
{
    class AggregateContainer : IDisposable
    {
        private readonly Lazy<FileStream> _stream;
        private readonly Lazy<CacheInstallResult> _cacheresult;

        public FileStream Stream
        {
            get => _stream.Value;
        }
        public byte[] StreamKey
        {
            get => CacheResult.StreamKey;
        }
        private ILocalStreamRepository LSR { get; }
        private CacheInstallResult CacheResult { get => _cacheresult.Value; }
        public bool IsClosed { get => _cacheresult.IsValueCreated; }
        public int ID { get; }
        /// <summary>
        /// The limit is 262144 bytes, fixed for every container.
        /// </summary>
        public long ContainerSizeLimit { get => 1024 * 256; }
        public int NumberOfStreams { get; private set; }

        public AggregateContainer(ILocalStreamRepository lsr)
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));
            ID = ObjectNumberFactory.GetNextID();
            _stream = new Lazy<FileStream>(ValidateStream);
            _cacheresult = new Lazy<CacheInstallResult>(ValidateCacheResult);
        }

        public override string ToString() => $"{GetType().Name}({ID})";

        private FileStream ValidateStream()
        {
            var path = LSR.GetTemporaryFile();
            var result = File.Open(path, FileMode.Create, FileAccess.ReadWrite);
            return result;
        }
        private CacheInstallResult ValidateCacheResult()
        {
            // Rewinding lets the repository read the whole file from the start after the appends
            // left the position at the end.
            Stream.Position = 0;
            // Blocks the calling thread until the async install completes, so the first reader of
            // CacheResult waits for it.
            return LSR.InstallStreamAsync(Stream).Result;
        }

        public void Dispose()
        {
            if (_stream.IsValueCreated)
            {
                var fn = _stream.Value.Name;
                _stream.Value.Dispose();
                File.Delete(fn);
            }
        }

        public void AddStream(Stream source)
        {
            source.CopyTo(Stream);
            NumberOfStreams++;
        }

        public void Close()
        {
            _ = CacheResult;
        }
        public bool CanAccomodate(long bytesrequired)
        {
            // A container whose file doesn't exist yet accepts any size, even one over the limit.
            // Otherwise the sum must be strictly below it: a length of 200000 plus 62144 gives
            // exactly 262144, which is refused.
            var result = _stream.IsValueCreated ? Stream.Length + bytesrequired < ContainerSizeLimit : true;
            return result;
        }
    }
}
