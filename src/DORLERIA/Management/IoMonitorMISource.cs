/*
 * Management source, registered statically under the IoMonitor key, that reports the
 * IoContextMonitor singleton's active and total operation counts as a single self record.
 */
using System;

using DORLERIA.Configuration;
using MIF;
using DORLERIA.Management.Abstract;
using DORLERIA.Management.Data;
using DORLERIA.Security;

using Common;
using MIF.Converters;
using MIF.Data;

using DORLERIA.Streams.Diagnostics;
using System.Dynamic;

namespace DORLERIA.Management
{
    // M5296-15
    internal class IoMonitorMISource
        : AONMISourceBase
    {
        public IoMonitorMISource()
            : base()
        {
        }

        protected override MIResult Query(MIResult result, MIQueryAnalyzer qa)
        {
            // Only the root query is answered; any path segment throws E4318-03.
            if (qa.NumberOfSegments==0)
            {
                result= result.WithRecordSet(GetIoContextMonitorMIRS());
            }
            else
            {
                throw new NotSupportedException("E4318-03: AONMI query was not supported.");
            }

            return result;
        }

        private MIRecordSet GetIoContextMonitorMIRS()
        {
            MIRecordSet rc;
            IoContextMonitor monitor;

            monitor= IoContextMonitor.Instance;

            // The counts are copied at query time; the record does not follow later changes.
            rc= MIRecordSetFactory.CreateSelf(new IoContextMonitorMI
            {
                NumberOfActiveOperations= monitor.NumberOfActiveOperations,
                TotalNumberOfOperations= monitor.TotalNumberOfOperations,
            });

            return rc;
        }
    }
}
