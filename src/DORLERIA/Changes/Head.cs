/*
 * Plain mutable data: three byte-array identifiers, a termination flag and a last-update time.
 */
using System;

namespace DORLERIA.Changes
{
    public class Head
    {
        public byte[] SourceID = null!;
        public byte[] Start = null!;
        public byte[] Current = null!;
        public bool IsTerminated;
        public DateTime LastUpdate;
    }
}
