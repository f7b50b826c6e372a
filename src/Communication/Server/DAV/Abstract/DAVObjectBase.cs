using System;

using Common;

namespace Communication.Server.DAV.Abstract
{
    /// <summary>
    /// This appears to be mostly the place you find the Trace, Check, et cetera methods, as well as
    /// method overrides.
    /// </summary>
    public abstract class DAVObjectBase
    {
        /// <summary>
        /// Logs a debug entry only when condition is true; the header pads this object's text to 30
        /// characters.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Throws ApplicationException when condition is false, with a default message when none is
        /// given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "M4327-14: DAV check error.");
        }
        
    }
}
