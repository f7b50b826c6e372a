/*
 * Page of records with its path, column descriptor, flags, total count and offset. The computed
 * properties test flag bits and whether the descriptor names a record type.
 */
using System.Collections.Generic;
using MIF.Data.RecordSets;

namespace MIF.Data
{
    public class MIRecordSet
    {
        public string Path;
        public MIRecordDescriptor Descriptor;
        public MIRecordSetFlags Flags;                       
        public List<object> Items;
        public int TotalCount;
        public int Offset;

        public bool IsCollection => (Flags & MIRecordSetFlags.Collection) != 0;
        public bool IsSingleRecord => (Flags & MIRecordSetFlags.SingleRecord) != 0;
        public bool IsTyped => null != Descriptor?.RecordType;
    }
}
