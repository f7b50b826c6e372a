using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DORLERIA.Streams;

namespace DORLERIA.Content
{
    /// <summary>
    /// Content made on the spot from a stream (an upload, a resource, a file, a memory buffer).
    /// The bytes are taken once and each GetContent gives a fresh read-only stream over them; the
    /// digest is their SHA-256. When closesource is set, the given stream is disposed with the
    /// content.
    /// </summary>
    public class AdHocStreamContent : IDynamicStreamContent
    {
        private readonly object _sync = new object();
        private readonly HashSet<object> _pins = new HashSet<object>();
        private readonly bool _closesource;
        private Stream _source;
        private byte[] _bytes;
        private byte[] _digest;

        public AdHocStreamContent(Stream source, bool closesource)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _closesource = closesource;
        }

        public long? FileSize => Bytes.LongLength;
        public byte[] OriginalDigest => CalculateDigest();
        public string Source => null;
        public bool IsAggregated => false;
        public bool IsDynamic => true;
        public object SelectedRepository { get; private set; }

        private byte[] Bytes
        {
            get
            {
                lock (_sync)
                {
                    if (_bytes == null)
                    {
                        if (_source == null)
                        {
                            throw new ObjectDisposedException(GetType().Name);
                        }
                        if (_source is MemoryStream ms)
                        {
                            _bytes = ms.ToArray();
                        }
                        else
                        {
                            var buffer = new MemoryStream();
                            if (_source.CanSeek)
                            {
                                _source.Position = 0;
                            }
                            _source.CopyTo(buffer);
                            _bytes = buffer.ToArray();
                        }
                        if (_closesource)
                        {
                            _source.Dispose();
                        }
                    }
                    return _bytes;
                }
            }
        }

        public byte[] CalculateDigest()
        {
            lock (_sync)
            {
                if (_digest == null)
                {
                    using (var sha = SHA256.Create())
                    {
                        _digest = sha.ComputeHash(Bytes);
                    }
                }
                return _digest;
            }
        }

        public Stream GetContent()
        {
            return new MemoryStream(Bytes, false);
        }

        public bool Pin(object requestor)
        {
            lock (_pins)
            {
                return _pins.Add(requestor);
            }
        }

        public bool UnPin(object requestor)
        {
            lock (_pins)
            {
                return _pins.Remove(requestor);
            }
        }

        public void SetSelectedRepository(object argument)
        {
            SelectedRepository = argument;
        }

        public void Close()
        {
            lock (_sync)
            {
                if (_source != null && _closesource && _bytes == null)
                {
                    _source.Dispose();
                }
                _source = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public override string ToString() => GetType().Name + "(" + (_bytes == null ? "?" : _bytes.Length.ToString()) + ")";
    }
}
