/*
 * Turns a VDB interface return code into a client error; only the low 16 bits are kept for status,
 * message and Code, so 0x10005 reports 5.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class APIStatusException : ClientException
    {
        public int Code { get; }

        public APIStatusException(int rc, string api)
            : base((DB_STATUS)(rc & 0xFFFF), "E2428-01: VDB interface method [" + api + "] error " + (rc & 0xFFFF)
                  + ".")
        {
            Code = (rc & 0xffff);
        }

        public APIStatusException(DB_STATUS s, string message)
           : base(s, message)
        {
            Code = (int)s;
        }
    }
}
