/*
 * Holds one encryption key secret and moves it into and out of key cryptograms. The secret comes
 * from one of two places. IKeyStoreSecret.CreateEphemeral supplies it on the first export or the
 * first Secret read while still initial. Otherwise ImportCryptogram supplies it, and that is
 * allowed only while still initial. Both services are fetched from the service provider on each
 * use. A cryptogram is two variable-length integers followed by the ephemeral, encrypted and check
 * buffers, and import verifies the check bytes before accepting the secret.
 */
using Common;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;
using System;
using System.Diagnostics;
using System.IO;

namespace Security.Methods
{
    internal class KeyCryptogram2 : IEncryptionKeyHandle
    {
        /// <summary>
        /// Supplies IPrincipalEncryption and IKeyStoreSecret; it is never null after construction.
        /// </summary>
        private readonly IServiceProvider _sp;
        private State _state;
        /// <summary>
        /// Set once, either by creation or by a successful import; ToString shows its ID.
        /// </summary>
        private Key _secret;
        public Key Secret => GetSecret();
        public KeyCryptogram2(IServiceProvider sp)
        {
            _sp = sp ?? throw new ArgumentNullException();
            _state = State.initial;
        }
        public override string ToString()
        {
            return "KC2(" + _state.ToString() + ", " + _secret?.ID.To7String() + ")";
        }
        [Conditional("VERBOSE")]
        private void Trace(string message)
        {
            Log.Debug("[{0,-30}] {1}", this, message);
        }
        public byte[] ExportCryptogram(Key recipient)
        {
            ValidateExport();
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] ephemeral;
                byte[] encrypted;
                // check travels inside the cryptogram, and import compares it with the check that
                // decryption returns.
                byte[] check = _sp.GetService<IPrincipalEncryption>().CreateKeyCryptogram(_secret, recipient, out ephemeral, out encrypted);
                // The same order that import reads: identifier, a second integer, then the
                // ephemeral, encrypted and check buffers.
                ms.WriteVarInteger(35);
                ms.WriteVarInteger(7);
                ms.WriteVarBuffer(ephemeral);
                ms.WriteVarBuffer(encrypted);
                ms.WriteVarBuffer(check);
                return ms.ToArray();
            }
        }
        /// <exception cref="InvalidOperationException">May be thrown.</exception>
        /// <exception cref="ArgumentException">May be thrown.</exception>
        /// <exception cref="CryptogramException">May be thrown.</exception>
        public Key ImportCryptogram(byte[] data)
        {
            if (_state != State.initial)
            {
                throw new InvalidOperationException("E2250-13: invalid cryptogram state.");
            }
            // The state changes before parsing, so any failure below leaves it at import; the
            // instance can't import again, and reading Secret then throws.
            SetState(State.import);
            byte[] ephemeral, encrypted, check;
            MemoryStream ms = new MemoryStream(data);
            // The first integer must equal the KeyCryptogram1675 identifier, or the data is
            // rejected.
            SecuritySerializationIdentifier tag = (SecuritySerializationIdentifier)ms.ReadVarInteger();
            if (tag != SecuritySerializationIdentifier.KeyCryptogram1675)
            {
                throw new ArgumentException("E2250-12: cryptogram syntax mismatch.");
            }
            // The second integer is read only to move past it; its value isn't checked.
            ms.ReadVarInteger();
            ephemeral = ms.ReadVarBuffer();
            encrypted = ms.ReadVarBuffer();
            check = ms.ReadVarBuffer();
            byte[] kcheck;
            byte[] tweak;
            // tweak is returned by the service but not used here.
            Key secret = _sp.GetService<IPrincipalEncryption>().DecryptEncryptionContextSecret(
                ephemeral,
                encrypted,
                out kcheck,
                out tweak);
            // Compared byte by byte; on a mismatch the decrypted secret is discarded and the state
            // stays at import.
            if (!new ByteArrayComparer().Equals(check, kcheck))
            {
                throw new CryptogramException("E2250-11: cryptogram key check error [" + _sp + "].");
            }
            _secret = secret;
            SetState(State.ready);
            return secret;
        }
        /// <exception cref="InvalidOperationException">May be thrown.</exception>
        public byte[] GetSymmetricKey()
        {
            IKeyStoreSecret cat = _sp.GetService<IKeyStoreSecret>();
            // Reading Secret creates an ephemeral secret if none exists yet; the session key is
            // derived from it with the fixed UTF-8 tweak "--ecckey".
            return cat.DeriveSessionKey(Secret, "--ecckey".ToUTF8());
        }
        private void ValidateExport()
        {
            // Only the initial state creates a secret; in the ready state the existing secret is
            // exported.
            if (_state == State.initial)
            {
                CreateNewSecret();
                SetState(State.ready);
            }
        }
        private void CreateNewSecret()
        {
            // This guard makes creation one-shot: calling it in any other state throws.
            if (_state == State.initial)
            {
                IKeyStoreSecret cat = _sp.GetService<IKeyStoreSecret>();
                _secret = cat.CreateEphemeral();
                SetState(State.ready);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
        private void SetState(State snew)
        {
            if (_state != snew)
            {
                _state = snew;
            }
        }
        /// <exception cref="InvalidOperationException">May be thrown.</exception>
        private Key GetSecret()
        {
            // Creation is lazy, so reading Secret on a new instance fixes the secret and a later
            // ImportCryptogram is rejected.
            if (_state == State.initial)
            {
                CreateNewSecret();
            }
            // Reached only in the import state, that is, during or after a failed import.
            if (_state != State.ready)
            {
                throw new InvalidOperationException("E2250-14: encryption key secret is not available.");
            }
            return _secret;
        }
        /// <summary>
        /// initial means no secret yet, ready means the secret is usable, and import means an
        /// import has started but hasn't finished.
        /// </summary>
        private enum State
        {
            initial,
            ready,
            import
        }
    }
}
