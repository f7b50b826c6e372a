/*
 * Base for services that wrap random 32-byte AES keys under registered credentials and encrypt
 * data with those keys. Keys come from CreateKey or LoadKey as KeyObject handles, and Protect and
 * UnProtect use a handle with a fresh 16-byte IV per message in CBC mode. Credentials are stored
 * by a normalized key identifier, with "*" acting as a fallback entry. GenerateKeyCryptogram and
 * OpenKeyCryptogram pick the credential for an identifier and let it export or import a key
 * handle. Access to the credential table is locked on SyncRoot, and added credentials that
 * implement ICredentialToService get a reference back to this service.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography; // RNG
using System.Text;
using System.Threading;
using System.IO;

using Common;

namespace Security.P4363.Abstract
{
    public
    abstract class ProtectionService : 
        IDatabaseProtectionService
    {
        /// <summary>
        /// Key size in bytes, 256 bits for AES; LoadKey rejects any other length.
        /// </summary>
        public
        const int KeyLength = 32;

        /// <summary>
        /// AES block size in bytes, also used as the length of the IV that starts every ciphertext.
        /// </summary>
        public
        const int BlockSize = 16;

        public
        IEnumerable<ICredential> Credentials => GetCredentials();
        /// <summary>
        /// Guards _credentials; credential export and import also run while it is held.
        /// </summary>
        protected
        object SyncRoot { get; }

        public
        ProtectionService()
        {
            SyncRoot = new object();
            _credentials = new Dictionary<string, ICredential>();
        }

        protected virtual
        bool ShowVerbose => ClassTrace.IsTraceEnabled(GetType());

        protected
        void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}" ,this, message).WithData(data).Submit();
            }
        }

        protected
        void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}" ,this, message).WithData(data).Submit();
            }
        }

        public
        IDatabaseKeyHandle CreateKey()
        {
            // The material comes from CreateRandom, so each created key is independent of any
            // credential.
            var result = new KeyObject(this.CreateRandom(KeyLength));
            Trace(ShowVerbose, $"M4247-12: [{result}] created.");

            return result;
        }

        public
        IDatabaseKeyHandle LoadKey(byte[] keymaterial)
        {
            // Only the exact length passes: 16 or 64 bytes throw, 32 is accepted.
            if (!(keymaterial.Length == KeyLength))
                throw new ArgumentException("E4249-13: key length must be " + KeyLength + ".");

            var result = new KeyObject(keymaterial);
            Trace(ShowVerbose, $"M4249-12: [{result}] loaded.");

            return result;
        }

        public 
        byte[] GenerateKeyCryptogram(IDatabaseKeyHandle handle, string keyid)
        {
            // Lookup credential that is applicable to this keyid.
            byte[] result = null;

            // Normalized before locking, so an invalid identifier throws before any lookup.
            keyid = ValidateKeyIdentifier(keyid);

            lock (SyncRoot)
            {
                // An exact entry wins, and otherwise the "*" entry serves any identifier; with
                // neither, result stays null and the method throws below.
                if (_credentials.TryGetValue(keyid, out var c) || _credentials.TryGetValue("*", out c))
                {
                    if (IsApplicableCredential(c, keyid))
                    {
                        result = c.ExportEncryptionKey(handle);
                        Trace(ShowVerbose, "M4247-14: [" + handle + "] generate key cryptogram for " + keyid.Quote() + ":",
                            result.Convert(ProtectionService.BlockSize));
                    }
                }
            }

            if (result is null)
            {
                throw new ArgumentException("E4247-13: key identifier " + keyid.Quote() + " was not supported.");
            }

            return result;
        }

        public 
        IDatabaseKeyHandle OpenKeyCryptogram(string keyid, byte[] cryptogram)
        {
            IDatabaseKeyHandle result = null;

            keyid = ValidateKeyIdentifier(keyid);

            lock (SyncRoot)
            {
                // Same lookup as GenerateKeyCryptogram, but an unmatched identifier returns null
                // here rather than throwing.
                if (_credentials.TryGetValue(keyid, out var c) || _credentials.TryGetValue("*", out c))
                {
                    if (IsApplicableCredential(c, keyid))
                    {
                        result = c.ImportEncryptionKey(cryptogram);
                        Trace(ShowVerbose, "M4247-14: [" + result + "] key imported via " + keyid.Quote() + ".");
                    }
                }
            }

            return result;
        }

        public
        byte[] CreateRandom(int length)
        {
            var result = new byte[length];

            // Cryptographic random generator; a length of 0 yields an empty array.
            RandomNumberGenerator.Create().GetBytes(result);

            return result;
        }

        public 
        byte[] Protect(IDatabaseKeyHandle handle, byte[] plaintext)
        {
            // A fresh IV per call means encrypting the same plaintext twice gives different
            // output.
            var iv = this.CreateRandom(ProtectionService.BlockSize);
            MemoryStream ciphertext;

            using (var encryptor = handle.CreateEncryptor(iv))
            using (ciphertext = new MemoryStream())
            using (var csStream = new CryptoStream(ciphertext, encryptor, CryptoStreamMode.Write))
            {
                // The IV is written straight to the underlying stream, ahead of the cipher output,
                // giving the layout IV followed by ciphertext.
                ciphertext.Write(iv);
                csStream.Write(plaintext);
            }

            Trace(ShowVerbose, "M4248-08: [" + handle + "] " + plaintext.Length + " bytes enciphered.");

            // ToArray is read after the CryptoStream is disposed, which writes the final padded
            // block; MemoryStream.ToArray still works on a disposed stream. Example: 20 plaintext
            // bytes pad to 32, so the result is 16 + 32 = 48 bytes.
            return ciphertext.ToArray();
        }

        public
        byte[] UnProtect(IDatabaseKeyHandle handle, byte[] ciphertext)
        {
            byte[] result;

            using (var cstream = new MemoryStream())
            using (var pstream = new MemoryStream())
            {
                // Copies the input into a readable stream and rewinds it so the IV can be read
                // first.
                cstream.Write(ciphertext);
                cstream.Position = 0;

                // The first BlockSize bytes are the IV written by Protect; decryption reads only
                // what follows.
                var iv = cstream.ReadBuffer(ProtectionService.BlockSize);
                using (var decryptor = handle.CreateDecryptor(iv))
                using (var csStream = new CryptoStream(cstream, decryptor, CryptoStreamMode.Read))
                {
                    // PKCS7 padding is removed here; a wrong key or damaged data can throw
                    // CryptographicException.
                    csStream.CopyTo(pstream);
                }

                result = pstream.ToArray();
            }

            Trace(ShowVerbose, "M4247-15: [" + handle + "] " + result.Length + " bytes deciphered.");

            return result;
        }

        public 
        void AddCredential(ICredential argument)
        {
            var key = ValidateKeyIdentifier(argument.KeyIdentifier);
            lock (SyncRoot)
            {
                // The first credential for an identifier stays; a later one with the same
                // normalized identifier is ignored without error.
                if (!_credentials.TryGetValue(key, out var c))
                {
                    _credentials.Add(key, argument);
                    Trace(ShowVerbose, "M4281-03: credential " + key + " added [" + argument + "].");

                    if (argument is ICredentialToService a)
                    {
                        // Gives the credential the service it needs for key loading and
                        // encryption, as PasswordCredential uses.
                        a.Service = this;
                    }
                }
            }
        }

        public 
        void RemoveCredential(ICredential argument)
        {
            // Lookup credential that is applicable to this keyid.
            var key = ValidateKeyIdentifier(argument.KeyIdentifier);

            lock (SyncRoot)
            {
                // Removes whatever credential is stored under the argument's identifier and
                // detaches that stored one from the service.
                if (_credentials.TryGetValue(key, out var c))
                {
                    _credentials.Remove(key);

                    if (c is ICredentialToService a)
                    {
                        a.Service = null;
                    }
                }
            }
        }

        public 
        ICredential LookupCredential(string keyid)
        {
            keyid = ValidateKeyIdentifier(keyid);
            lock (SyncRoot)
            {
                // Exact match only, with no "*" fallback; returns null when absent.
                _credentials.TryGetValue(keyid, out var c);
                return c;
            }
        }

        bool
        IsApplicableCredential(ICredential c, string keyid)
        {
            var cred_keyid = ValidateKeyIdentifier(c.KeyIdentifier);

            // Stored identifiers are normalized too, so both the "*" and the exact comparisons
            // ignore case.
            if ("*" == cred_keyid)
            {
                return true;
            }
            else if (keyid == cred_keyid)
            {
                return true;
            }

            return false;
        }

        string
        ValidateKeyIdentifier(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
                throw new ArgumentException("E4281-02: key-identifier required.");

            // Example: " pw1 " becomes "PW1"; null, empty or whitespace-only input throws above.
            argument = argument.Trim().ToUpper();
            return argument;
        }

        IEnumerable<ICredential>
        GetCredentials()
        {
            lock (SyncRoot)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _credentials.Values.ToList();
            }
        }

        readonly
        Dictionary<string, ICredential> _credentials;
        
        /// <summary>
        /// Key handle holding the raw material and an AES instance set to CBC with PKCS7; each new
        /// transform takes the material and the caller's IV.
        /// </summary>
        protected
        class KeyObject : IDatabaseKeyHandle, IDatabaseKeyHandleExport
        {
            public
            string Checksum => _checksum.Value;

            readonly byte[] _keymaterial;
            readonly 
            Lazy<string> _checksum;
            readonly 
            Aes _aes;

            /// <summary>
            /// Shared counter giving each KeyObject a distinct id for log output; Interlocked keeps
            /// the ids unique across threads.
            /// </summary>
            static int _seed;
            
            int _id;

            public
            KeyObject(byte[] keymaterial)
            {
                _id = Interlocked.Increment(ref _seed);
                _keymaterial = keymaterial;
                // SHA-256 of the material, computed on the first ToString or Checksum read.
                _checksum = new Lazy<string>(() => _keymaterial.ToSHA256().To7String());

                _aes = Aes.Create();
                _aes.Mode = CipherMode.CBC;
                _aes.Padding = PaddingMode.PKCS7;
            }

            public override
            string ToString() => GetType().Name + "(" + _id + ", " + Checksum + ")";

            public
            ProtectionKeyMaterial GetKeyMaterial()
            {
                // Exposes the material for export, which PasswordCredential serializes and
                // encrypts.
                return new ProtectionKeyMaterial()
                {
                    EncryptionKey = _keymaterial
                };
            }

            public ICryptoTransform CreateEncryptor(byte[] iv) => _aes.CreateEncryptor(_keymaterial, iv);
            public ICryptoTransform CreateDecryptor(byte[] iv) => _aes.CreateDecryptor(_keymaterial, iv);
        }
    }
}
