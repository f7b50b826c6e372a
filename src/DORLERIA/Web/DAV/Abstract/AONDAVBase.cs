/*
 * Base for the DAV converters. ToString gives the concrete type name, and Trace writes it
 * left-aligned in 30 characters in the debug header. Nothing is logged when the condition is
 * false.
 */
using Common;

namespace DORLERIA.Web.DAV.Abstract
{
    // common base of the DAV converters
    public abstract class AONDAVBase
    {
        protected AONDAVBase()
        { }

        public override string ToString()
        {
            return GetType().Name;
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
    }
}
