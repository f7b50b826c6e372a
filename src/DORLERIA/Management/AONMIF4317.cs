/*
 * Process-wide management entry point: a lazily created singleton holding a named pipe provider
 * and a log collector, used alongside the MIManager singleton. Start runs the provider, creates
 * the log collector only if it does not exist yet, and registers the static IoMonitor source.
 * RegisterSource adds further sources and wraps an ICollectionManager in a
 * CollectionManagerMISource first. The Starting and Running state classes have no members.
 */
using System;
using System.Linq;

using MIF;
using MIF.Provider;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Logging;
using MIF.Data.RecordSets;

using DORLERIA.Configuration;
using DORLERIA.Collections;
using DORLERIA.Management.Abstract;
using DORLERIA.Management.Data;

using DORLERIA.Streams.Diagnostics;

using Common;
using Common.Stateful;

namespace DORLERIA.Management
{
    // M4317-09
    public class AONMIF4317
        : StatefulObject
    {
        #region Static
        // M4318-05
        public static AONMIF4317 Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        #endregion

        // M4317-11: Named Pipe Provider
        protected MINamedPipeProvider PP
        {
            get;
        }
        // M4317-13: External Logger
        protected MILogCollector LC
        {
            get;
            private set;
        }

        protected static MIManager Manager
        {
            get
            {
                return MIManager.Instance;
            }
        }

        // M5479-17: expose program name
        public static string ProgramName
        {
            get
            {
                // Reads and writes go straight to the MIManager singleton, so the name is shared
                // across the process.
                return Manager.ProgramName;
            }
            set
            {
                Manager.ProgramName= value;
            }
        }

        public AONMIF4317()
        {
            // Only the pipe provider is built here; the log collector waits for Start.
            PP= new MINamedPipeProvider();
        }

        public static void Start()
        {
            // start named pipe provider
            Instance.PP.Start();

            // start log collector
            if (Instance.LC==null)
                Instance.LC= new MILogCollector();

            RegisterStaticSources();
        }

        public static void RegisterSource(object source, string key, params string[] tags)
        {
            // A collection manager is registered through an adapter that answers queries for it;
            // any other object goes to the manager as given.
            if (source is ICollectionManager cm)
            {
                source= new CollectionManagerMISource(cm);
            }

            // The tags become a set, so duplicate tags collapse into one; with no tags, params
            // supplies an empty array and the set is empty.
            Manager.Register(source, new MISourceParameters 
            {
                Key= key,
                Tags= tags.ToHashSet()
            });
        }

        // M5296-23: static MI register for non-instance things
        private static void RegisterStaticSources()
        {
            Manager.Register(new IoMonitorMISource(), new MISourceParameters
            {
                Key= "IoMonitor"
            });
        }

        #region Singleton
        // M4317-23
        private static readonly Lazy<AONMIF4317> _instance
            = new Lazy<AONMIF4317>(() => new AONMIF4317());
        #endregion

        #region FSM
        // M4338-13
        private class Starting
            : StateBase
        { }

        // M4338-17
        private class Running
            : StateBase
        { }
        #endregion
    }
}
