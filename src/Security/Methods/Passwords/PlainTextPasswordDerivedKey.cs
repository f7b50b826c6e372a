/*
 * Derives key bytes from the stored password and a byte-array tweak, then uses them as a cached
 * symmetric key or to key protection objects picked by kind. A null tweak falls back to a fixed
 * default with a logged warning.
 */
using System;
using Common;
using Security.Interfaces;
using Security.Protection;

namespace Security.Methods.Passwords
{
    public class PlainTextPasswordDerivedKey : IEncryptionKeyData, IProtectionFactory
    {
        /// <summary>
        /// Stays null until the first GetSymmetricKey call, then holds that 32-byte result.
        /// </summary>
        private byte[] _keymaterial;
        private string _password;
        public PlainTextPasswordDerivedKey(string password)
        {
            _password = password;
        }
        public byte[] GetSymmetricKey()
        {
            return _keymaterial ?? (_keymaterial = DeriveKey(null, 32));
        }
        public ISecurityProtocolProtection CreateProtocolProtection(object tweak, object kind)
        {
            ISecurityProtocolProtectionSetup r = ProtectionFactory.SelectProtocolProtection(kind);
            // The length comes from the protection that was picked, so each kind gets a key of the
            // size it declares.
            r.SetKey(DeriveKey(tweak, r.KeyLength));
            return r;
        }
        public ISecurityStreamProtection CreateStreamProtection(object tweak, object kind)
        {
            ISecurityStreamProtectionSetup r = ProtectionFactory.SelectStreamProtection(kind);
            r.SetKey(DeriveKey(tweak, r.KeyLength));
            return r;
        }
        private byte[] DeriveKey(object tweak, int keylength)
        {
            if (tweak == null)
            {
                tweak = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                Log.Warning("[PlainTextPasswordDerivedKey] using default tweak.");
            }
            // Any tweak that isn't a byte array, such as a string, raises ArgumentException.
            if (tweak is byte[])
            {
                return new Rfc2898Service().DeriveBytes(_password, (byte[])tweak).GetBytes(keylength);
            }
            else
            {
                throw new ArgumentException();
            }
        }
    }
}
