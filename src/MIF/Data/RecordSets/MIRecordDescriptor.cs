/*
 * Column list and type id of a record set; MIRecordSet treats a null RecordType as untyped.
 */
using System;
using System.Collections.Generic;

namespace MIF.Data.RecordSets
{
    public class MIRecordDescriptor
    {
        public string TypeIdentifier;
        public List<MIColumn> Fields;
        public Type RecordType;
    }
}
