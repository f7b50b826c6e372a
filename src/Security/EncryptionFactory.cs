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
        /// <summary>
        /// The leading variable-length integer selects the cryptogram type; the whole buffer,
        /// including that prefix, is then handed to the import.
        /// </summary>
        public IEncryptionKeyHandle ImportEncryptionKey(IServiceProvider sp, Byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            var method = (SecuritySerializationIdentifier)(Int32)ms.ReadVarInteger();
            IEncryptionKeyHandle pxl;
            switch (method)
            {
                case SecuritySerializationIdentifier.KeyCryptogram1675: pxl = new KeyCryptogram2(sp); break;
                default: throw new NotSupportedException($"E2405-16: cryptogram type {method} was not supported.");
            }
            pxl.ImportCryptogram(data);
            return pxl;
        }
        public ISymmetricKeyHandle CreateOriginalDigestSymmetricKey(byte[] originaldigest) => new OriginalDigestSymmetricKey(originaldigest);
    }
}
