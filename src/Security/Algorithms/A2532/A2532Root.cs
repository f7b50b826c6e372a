/*
 * Computes an authentication tag with SHA-256 and HMAC-SHA256 behind the GHASH interfaces. The
 * first Write(byte[]) must carry exactly one block of IV. That call starts a fresh SHA-256 and
 * hashes the IV first, and later writes append content to the same hash. ComputeTag closes the
 * hash and returns HMAC-SHA256 of the digest, keyed with ktag. Children are new, independent
 * instances over the same support, and merging children or adding authentication data throws
 * NotSupportedException.
 */
using Common;
using Security.Interfaces.Algorithms;
using Security.Interfaces.Protection;
using System;
using System.Security.Cryptography;
using System.Threading;

namespace Security.Algorithms.A2532
{
    internal class A2532Root : IGHASH, IGHASHChild
    {
        private readonly IStreamProtectionSupport _support;
        private State _state;
        private byte[] _iv;
        private SHA256 _hash;
        /// <summary>
        /// Shared by all instances and incremented atomically, so each instance gets a distinct _id
        /// for ToString and trace lines.
        /// </summary>
        private static int _seed;
        private int _id;
        /// <summary>
        /// The required IV length follows the protection support's block size.
        /// </summary>
        private int BlockSize => _support.BlockSize;
        public byte[] Value { get; private set; }
        public A2532Root(IStreamProtectionSupport support)
        {
            _support = support;
            _state = State.initial;
            _id = Interlocked.Increment(ref _seed);
        }
        public override string ToString() => GetType().Name + "(" + _id + ")";
        private void Trace(string message)
        {
            Log.Debug("[{0,-30}] {1}", this, message);
        }
        public byte[] ComputeTag(byte[] ktag)
        {
            Trace("compute tag ...");
            // The empty final block closes the SHA-256 so that _hash.Hash can be read; the tag is
            // the HMAC of that 32-byte digest, not of the raw content.
            _hash.TransformFinalBlock(new byte[0], 0, 0);
            using (var hmac = new HMACSHA256(ktag))
            {
                return hmac.ComputeHash(_hash.Hash);
            }
        }
        public IGHASHChild CreateChild()
        {
            Trace("create child ...");
            return new A2532Root(_support);
        }
        public void Write(byte[] data)
        {
            switch (_state)
            {
                case State.initial:
                    // Any other length in the initial state is rejected, so the first write must
                    // be the IV and nothing else.
                    if (data.Length != BlockSize)
                    {
                        throw new InvalidOperationException("E2532-06: A2532 requires initial IV.");
                    }
                    // Cloned so that later changes to the caller's buffer don't alter the recorded
                    // IV.
                    _iv = (byte[])data.Clone();
                    Trace("IV " + _iv.ToHex());
                    Value = new byte[BlockSize];
                    _hash = SHA256.Create();
                    _hash.TransformBlock(_iv, 0, _iv.Length, null, 0);
                    _state = State.content;
                    break;
                case State.content:
                    AccumulateContent(data, 0, data.Length);
                    break;
            }
        }
        private void AccumulateContent(byte[] data, int offset, int length)
        {
            Trace("accumulate " + length + " bytes ...");
            _hash.TransformBlock(data, offset, length, null, 0);
        }
        public void Write(byte[] data, int offset, int length)
        {
            AccumulateContent(data, offset, length);
        }
        public void Write(IGHASHChild child)
        {
            throw new NotSupportedException();
        }
        public void WriteAuthenticationData(byte[] authdata)
        {
            throw new NotSupportedException();
        }
        private enum State
        {
            initial,
            content
        }
    }
}
