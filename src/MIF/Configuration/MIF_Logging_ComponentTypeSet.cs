/*
 * Holds a static array of two logging types: the log collector and performance statistics.
 */
using MIF.Logging;
using System;

namespace MIF.Configuration
{
    class MIF_Logging_ComponentTypeSet
    {
	    private static readonly Type[] _types =
        {
            typeof(MILogCollector),
            typeof(MIPerformanceStatistics),
        };
    }
}
