/*
 * Chooses the protection stream for a parameter set: SP4253 wraps basestream with the parameters
 * and the optional range.
 */
using System;
using System.IO;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Protection;

namespace DORLERIA.Streams
{
    internal class ProtectorFactory
    {
        #region protect

        public static ProtectStream Open(Stream basestream, ProtectionParameters pp, StreamRange range = null)
        {
            ProtectStream stream;

            switch (pp.Method)
            {
                case ProtectionMethod.SP4253:
                    stream = new SP4253(basestream, pp, range);
                    break;
                // Any other protection method, including unlisted enum values, throws
                // NotSupportedException.
                default:
                    throw new NotSupportedException();
            }

            return stream;
        }

        #endregion
    }
}
