/*
 * Credential that wraps and unwraps key handles with a key derived from a password. The derived
 * key is computed lazily with PBKDF2 over the password and Salt, and it is loaded through the
 * owning service, so the credential must be added to a service before first use.
 * ExportEncryptionKey serializes a handle's material and encrypts it with the derived key.
 * ImportEncryptionKey reverses that and loads the recovered material as a new handle.
 */
using System;
using System.Security.Cryptography;

using Common;

using Security.P4363.Abstract;

namespace Security.P4363
{
    public
    class PasswordCredential : ICredential, ICredentialToService
    {
        public
        const int KeyLength = 32;

        public
        string Password { 
            get => _password; 
            set => SetPassword(value);
        }

        public
        string KeyIdentifier { get; set; }

        public 
        ICredentialParameters Parameters => null;

        public
        IDatabaseKeyHandle PasswordDeriveKey => _pdk.Value;

        /// <summary>
        /// Set and cleared by ProtectionService.AddCredential and RemoveCredential.
        /// </summary>
        IDatabaseProtectionService ICredentialToService.Service { get; set; }


        protected
        IDatabaseProtectionService Service => ((ICredentialToService)this).Service
                ?? throw new InvalidOperationException("E4249-14: credential is not associated with a service.");
        public
        string UserName => "password-credential";


        public
        byte[] Salt { get; set; }

        public 
        PasswordCredential()
        {
            // Default salt, hashed with SHA-256 to 32 bytes; callers may replace Salt.
            Salt = "R4249-11_SALT_VALUE".ToSHA256();
            Invalidate();
        }

        void
        Invalidate()
        {
            // Only the constructor and the Password setter reset this, so a later Salt change
            // takes effect only if the key has not been derived yet.
            _pdk = new Lazy<IDatabaseKeyHandle>(ValidatePDK);
        }

        IDatabaseKeyHandle
        ValidatePDK()
        {
            var pkey = Password.ToUTF8();
            // PBKDF2 with 10,000 iterations of HMAC-SHA1 yields KeyLength (32) bytes, which
            // LoadKey accepts.
            using (var item = new Rfc2898DeriveBytes(pkey, Salt, iterations: 10_000, HashAlgorithmName.SHA1))
            {
                var cloak = Service.LoadKey(item.GetBytes(KeyLength));
                return cloak;
            }
        }

        public
        byte[] ExportEncryptionKey(IDatabaseKeyHandle argument)
        {
            // Only handles exposing their material, such as ProtectionService.KeyObject, can be
            // exported; others throw NotSupportedException.
            if (argument is IDatabaseKeyHandleExport a && a.GetKeyMaterial() is ProtectionKeyMaterial keymaterial)
            {
                var cleartext = Serialization.ProtectionKeySerializer.SerializeKeyMaterial(keymaterial);
                var cryptogram = Service.Protect(PasswordDeriveKey, cleartext);

                return cryptogram;
            }
            else throw new NotSupportedException("E4249-10: [" + argument + "] did not support extraction.");
        }

        public
        IDatabaseKeyHandle ImportEncryptionKey(byte[] cryptogram)
        {
            var cleartext = Service.UnProtect(PasswordDeriveKey, cryptogram);
            var keymaterial = Serialization.ProtectionKeySerializer.DeserializeKeyMaterial(cleartext);


            // LoadKey checks the recovered length, so material that is not 32 bytes throws
            // ArgumentException.
            var cloakedkey = Service.LoadKey(keymaterial.EncryptionKey);
            return cloakedkey;
        }

        void
        SetPassword(string password)
        {
            _password = password;
            Invalidate();
        }

        string _password;
        Lazy<IDatabaseKeyHandle> _pdk;
    }
}
