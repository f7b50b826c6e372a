using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Records;

namespace SOLDATRA.Engine
{
    /// <summary>
    /// Outcome of one execution. When Error is set, the work failed and RecordSets may not be
    /// filled.
    /// </summary>
    internal class EngineExecuteResult: IDataEngineResult
    {
        /// <summary>
        /// This should be a ADO.NET standardized properties.
        /// - this is the aggregate result.
        /// </summary>
        public IReadOnlyList<RecordSet> RecordSets { get; set; }

        /// <summary>
        /// The execution error if an exception is thrown while executing commands 
        /// (e.g. System.NullReference exception).
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Messages collected for this execution; the list may be null when none were assigned.
        /// </summary>
        public IReadOnlyList<IDataEngineMessage> Messages { get; set; }
    }
}
