/*
 * Feeds bytes into a hash that the subclass creates in OpenHash, which runs on first use. Reading
 * Value finalizes the hash once and caches the digest. Headers and body must therefore be written
 * before Value is read. OnBeforeGetValue lets subclasses add trailing bytes just before
 * finalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

using Common;

namespace Serialization.MIME.Abstract
{
    /// <summary>
    /// Provides base functionality for DKIM/DomainKeys digest generators, which consume
    /// a part of the MIME body as well as headers.
    /// </summary>
    public abstract class Digestor
    {
        readonly Lazy<HashAlgorithm> _hash;
        /// <summary>
        /// Lazy makes GetValue run only once; later reads of Value return the same array.
        /// </summary>
        readonly Lazy<byte[]> _value;
        MemoryStream _tracebuffer;

        public abstract void WriteHeaders(IEnumerable<IMimeHeader> headers);

        protected abstract HashAlgorithm OpenHash();

        protected HashAlgorithm Hash => _hash.Value;

        public string Key { get; }

        public byte[] Value => _value.Value;

        /// <summary>
        /// Subclasses read this in OnBeforeGetValue to decide whether to add closing body bytes.
        /// </summary>
        public bool WantBody { get; set; }

        public Digestor(string key)
        {
            Key = key;
            _hash = new Lazy<HashAlgorithm>(OpenHash);
            _value = new Lazy<byte[]>(GetValue);
        }

        // This value is off, because it will generate Digestor debug files in your local directory.
        protected bool ShowDigestorInput => false;

        public virtual void Write(byte[] buffer, int offset, int length)
        {
            WriteToBeDigested(buffer, offset, length);
        }

        protected void WriteToBeDigested(byte[] buffer, int offset, int length)
        {
            if (ShowDigestorInput)
            {
                _tracebuffer = _tracebuffer ?? new MemoryStream();
                _tracebuffer.Write(buffer, offset, length);
            }

            // No output buffer is given, so the bytes only update the hash state.
            Hash.TransformBlock(buffer, offset, length, null, 0);
        }

        byte[] GetValue()
        {
            OnBeforeGetValue();
            // The empty final block completes the hash; Hash.Hash holds the digest only after this
            // call.
            Hash.TransformFinalBlock(new byte[0], 0, 0);

            if (_tracebuffer != null)
            {
                var name = @"digestor" + Interlocked.Increment(ref _fidseed) + @".txt";
                Log.Restraint($"R3103-06: DBG: write '{name}' ...");
                File.WriteAllBytes(name, _tracebuffer.ToArray());
            }

            return Hash.Hash;
        }

        protected virtual void OnBeforeGetValue()
        {
        }

        /// <summary>
        /// Carriage return followed by line feed.
        /// </summary>
        protected static readonly byte[] CRLF = new byte[] { 13, 10 };

        static int _fidseed;
    }
}
