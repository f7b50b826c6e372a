/*
 * Implements the engine's raw byte transport through the native VdbWrite and VdbRead calls, using
 * the handle of a VdbLogicalConnection. A write sends the whole command in one call. A read loops
 * and appends each chunk to a memory stream until the native side reports no bytes, then rewinds
 * the stream for the caller.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Interop;
using System;
using System.IO;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class InProcessEngine13VDB : InProcessEngine12Mount
    {
        override protected void WriteLowLevel(LogicalConnection lc, byte[] commandcode)
        {
            var handle = ValidateLC(lc);
            var code = VirtualMachine.VdbWrite(handle, commandcode, commandcode.Length);
            // Any nonzero status becomes an APIStatusException that names the failing call.
            if (code != 0)
                throw new APIStatusException(code, "VdbWrite");
        }

        override protected Stream ReadLowLevel(LogicalConnection lc)
        {
            var handle = ValidateLC(lc);
            var ms = new MemoryStream();
            var rbuf = new byte[ReadBufferSize];

            for (; ; )
            {
                int validbytesinbuf;
                var code = VirtualMachine.VdbRead(handle, rbuf, rbuf.Length, out validbytesinbuf);
                if (code != 0)
                    throw new APIStatusException(code, "VdbRead");

                // A count of zero or less ends the read.
                if (validbytesinbuf <= 0)
                    break;

                ms.Write(rbuf, 0, validbytesinbuf);
            }

            ms.Position = 0;
            return ms;
        }

        private IntPtr ValidateLC(LogicalConnection lc)
        {
            // The cast throws if the connection is not a VdbLogicalConnection.
            return ((VdbLogicalConnection)lc).Handle;
        }
    }
}
