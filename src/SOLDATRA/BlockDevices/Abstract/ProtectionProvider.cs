/*
 * Abstract base for providers of cryptographic transforms that depend on the file offset.
 * Subclasses supply BlockSize and build an encryptor or decryptor for a given offset;
 * SeedingOffset can be read and set freely. The public Dispose calls the virtual Dispose(true),
 * which does nothing here, and then suppresses finalization.
 */
using System.Security.Cryptography;
using Common;

namespace SOLDATRA.BlockDevices.Abstract
{
    public abstract class ProtectionProvider : System.IDisposable
    {
        public abstract int BlockSize { get; }
        public abstract ICryptoTransform CreateDecryptor(long fileoffset);
        public abstract ICryptoTransform CreateEncryptor(long fileoffset);
        public long SeedingOffset { get; set; }

        /// <summary>
        /// Logs only when condition is true, using ToString as the header name.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Check(bool condition, string message) 
            => SOLDATRA.Diagnostics.RuntimeChecking.Check(condition, message);        

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing) { }
    }
}
