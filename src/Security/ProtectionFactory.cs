/*
 * Builds protocol and stream protection objects and keys them from an authentication context, a
 * key, an existing secret or a protocol terminal. A selector object chooses the cipher
 * implementation and defaults to AES-GCM. Key objects are turned into session secrets through the
 * provider's IKeyStoreSecret service. Authentication contexts must be ready before their derived
 * key is used.
 */
using Common;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Methods;
using Security.Methods.Symmetric;
using Security.Protection;
using System;
using System.Linq;

namespace Security
{
    public class ProtectionFactory
    {
        private readonly IServiceProvider _sp;
        public ProtectionFactory(IServiceProvider sp)
        {
            // A null provider is rejected up front, because every Key-based path looks up
            // IKeyStoreSecret through it.
            _sp = sp ?? throw new ArgumentNullException();
        }
        /// <summary>
        ///  Used to build a client implementation for PSCC client/server protocol.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="selector"></param>
        /// <returns></returns>
        public ISecurityProtocolProtection CreateDefaultProtection(Key key, Object selector = null)
        {
            var retval = SelectProtocolProtection(selector);
            // Unlike the Key case in CreateProtocolProtection, no tweak is passed when deriving
            // the session key.
            var secret = _sp.GetService<Security.Interfaces.KeyStores.IKeyStoreSecret>().DeriveSessionKey(key);
            retval.SetKey(secret);
            return retval;
        }
        /// <summary>
        ///  Used to set up a protocol protection instance.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public ISecurityProtocolProtection CreateProtocolProtection(Object argument, Object selector = null, byte[] tweak = null)
        {
            var retval = SelectProtocolProtection(selector);
            // The loop unwraps protocol terminals: a terminal's 'Secret' result replaces the
            // argument and is matched again. A terminal that yields a context or Key ends in a
            // keyed case, and anything else throws.
            while (true)
            {
                switch (argument)
                {
                    case IAuthenticationContext2 ac: 
                        ValidateAuthenticationContext(ac); 
                        retval.SetKey(ac.DeriveKey(tweak)); 
                        return retval;
                    case Key key:
                        {
                            var utf8encoded = _sp.GetService<Security.Interfaces.KeyStores.IKeyStoreSecret>().DeriveSessionKey(key, tweak);
                            retval.SetKey(utf8encoded);
                        } 
                        return retval;
                    case ISecurityProtocolTerminal sp: argument = sp.GetResult("Secret"); break;
                    // Null is reached only when the argument is null to begin with or a terminal's
                    // Secret result is null.
                    case null: throw new ArgumentException("E3452-16: protocol protection argument required.");
                    default: throw new ArgumentException($"E3452-15: unable to derive protocol protection from [{argument}].");
                }
            }
        }
        public ISecurityStreamProtection CreateStreamProtection(IAuthenticationContext2 ac)
        {
            ValidateAuthenticationContext(ac);

            var retval = SelectStreamProtection();
            retval.SetKey(ac.DeriveKey());
            return retval;
        }
        /// <summary>
        /// The casts require the selected implementation to support the requested setup interface;
        /// one that does not throws InvalidCastException.
        /// </summary>
        public static ISecurityProtocolProtectionSetup SelectProtocolProtection(Object selector = null) => (ISecurityProtocolProtectionSetup) CreateFromSelector(selector);
        public static ISecurityStreamProtectionSetup SelectStreamProtection(Object selector = null) => (ISecurityStreamProtectionSetup) CreateFromSelector(selector);

        public ISecurityStreamProtection CreateProtection(Object key, Object selector = null)
        {
            var retval = SelectStreamProtection(selector);
            while (true)
            {
                // Accepts the same Key and terminal forms as CreateProtocolProtection, plus a
                // ready-made IEncryptionKeySecret, but not an authentication context; a null key
                // falls to the default case.
                switch (key)
                {
                    case Key k: retval.SetKey(_sp.GetService<Security.Interfaces.KeyStores.IKeyStoreSecret>().DeriveSessionKey(k)); return retval;
                    case IEncryptionKeySecret ea: retval.SetKey(ea); return retval;
                    case ISecurityProtocolTerminal sp: key = sp.GetResult("Secret"); break;
                    default: throw new ArgumentException($"E3453-09: protection factory is unable to use [{key}].");
                }
            }
        }


        private static void ValidateAuthenticationContext(IAuthenticationContext2 ac)
        {
            if (ac == null) throw new ArgumentNullException(nameof(ac));
            // Both callers run this before DeriveKey, so a context that is not ready fails with
            // ArgumentException instead of yielding a key.
            if (!ac.IsReady) throw new ArgumentException("authentication context is not ready.");
        }
        private static Object CreateFromSelector(Object selector)
        {
            // A null selector means AES-GCM; a selector of any type not listed below throws
            // NotImplementedException.
            selector = selector ?? new AesGcmProtectionMethod();

            switch (selector)
            {
                case AesCbcHmacSha256ProtectionMethod _: return new AesCbcHmacSha256Encryption();
                case AesGcmProtectionMethod _: return new AesGcmEncryption();
                case Aes3056ProtectionMethod _: return new Aes3424Protection();
                default: throw new NotImplementedException();
            }
        }
    }
}
