/*
 * Derives both the key material and a fixed IV from one input byte array, through
 * SymmetricKeyDerivation with the tweaks "encryption" and "initialization". The same input always
 * gives the same key and IV. GetIV copies the leading bytes of the 32-byte derived IV into the
 * caller's buffer.
 */
using Common;
using Security.Exceptions;
using Security.Interfaces;
using System;

namespace Security.Methods.Symmetric
{
    public class OriginalDigestSymmetricKey : StaticSymmetricKey, ISymmetricKeyStaticIV, ISymmetricKeyWithNoIVATAG
    {
        private readonly byte[] _d;
        private readonly byte[] _iv;
        public OriginalDigestSymmetricKey(byte[] d)
        {
            // A null input is rejected before any derivation.
            _d = d ?? throw new ArgumentNullException();
            _keymat = SymmetricKeyDerivation.DeriveKeyFromBytes(_d, "encryption");
            _iv = SymmetricKeyDerivation.DeriveKeyFromBytes(_d, "initialization");
        }
        public override string ToString() => GetType().Name + "(" + _d.To7String() + ")";
        /// <exception cref="ArgumentException">May be thrown.</exception>
        public void GetIV(byte[] iv)
        {
            // A buffer longer than the derived IV is rejected; for example, a 16-byte buffer
            // receives the first 16 of the 32 bytes, and a 40-byte buffer throws.
            if (_iv.Length < iv.Length)
            {
                throw new ArgumentException("E2466-09: insufficient IV bytes.");
            }
            Array.Copy(_iv, 0, iv, 0, iv.Length);
        }
    }
}
