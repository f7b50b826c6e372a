/*
 * Passes bytes through unchanged wherever an ICryptoTransform is expected. With block sizes of 1
 * and multi-block support, a caller can hand it any byte count, and the same instance can be
 * reused with nothing to reset.
 */
using System;
using System.Security.Cryptography;
using Common;
using static Common.LogMessageExtensions;

namespace DORLERIA.Security.Streams {
    internal class ProtectionIdentityTransform : ICryptoTransform {
        public Int32 InputBlockSize => 1;
        public Int32 OutputBlockSize => 1;
        public Boolean CanTransformMultipleBlocks => true;
        public Boolean CanReuseTransform => true;

        public void Dispose() {
        }
        public Int32 TransformBlock(Byte[] inputBuffer, Int32 inputOffset, Int32 inputCount, Byte[] outputBuffer, Int32 outputOffset) {
            // The output buffer must have room for inputCount bytes from outputOffset, and the
            // count is returned as the number of bytes written.
            Array.Copy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);
            return inputCount;
        }
        public Byte[] TransformFinalBlock(Byte[] inputBuffer, Int32 inputOffset, Int32 inputCount) {
            Byte[] result = inputBuffer.Extract(inputOffset, inputCount);
            return result;
        }
    }
}
