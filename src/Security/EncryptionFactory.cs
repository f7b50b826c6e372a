/*
 * Creates and restores encryption key handles and wraps an existing digest as a symmetric key.
 * Import reads the leading variable-length integer of the serialized data to choose the handle
 * type. It then passes the whole buffer, including that prefix, to the handle's ImportCryptogram.
 */
using Common;
using Security.Interfaces;
using Security.Methods;
using Security.Methods.Symmetric;
using System;
using System.IO;

namespace Security
{
    public class EncryptionFactory
    {
        public IEncryptionKeyHandle CreateEncryptionKey(IServiceProvider sp) => new KeyCryptogram2(sp);
        public IEncryptionKeyHandle ImportEncryptionKey(IServiceProvider sp, Byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            // The stream is used only to read this identifier; its position is not passed on.
            var method = (SecuritySerializationIdentifier)(Int32)ms.ReadVarInteger();
            IEncryptionKeyHandle key;
            switch (method)
            {
                case SecuritySerializationIdentifier.KeyCryptogram1675: key = new KeyCryptogram2(sp); break;
                // KeyCryptogram1675 is the only recognized identifier; any other value throws
                // NotSupportedException.
                default: throw new NotSupportedException($"E2405-16: cryptogram type {method} was not supported.");
            }
            key.ImportCryptogram(data);
            return key;
        }
        public ISymmetricKeyHandle CreateOriginalDigestSymmetricKey(byte[] originaldigest) => new OriginalDigestSymmetricKey(originaldigest);
    }
}
