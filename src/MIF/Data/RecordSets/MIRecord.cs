/*
 * Untyped record as produced by MIRecordSetConverter. The list constructor stores the given list
 * itself, not a copy.
 */
using System.Collections.Generic;

namespace MIF.Data.RecordSets
{
    public class MIRecord
    {
        // field values - given in columm order
        public List<object> Fields;

        public MIRecord()
        {
            
        }
        
        public MIRecord(List<object> argument)
        {
            Fields = argument;
        }
    }
}
