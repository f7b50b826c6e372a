using System.Linq;

using Common;

namespace DRATAVEL.Diagnostics
{
    /// <summary>
    /// Maps a trace bit (flag) to an enumeration type in common statistics tracing.
    /// This is used by instrumentation in various librares to organize trace output.
    /// See <see cref="ClassTrace"/> for implementation details.
    /// </summary>
    /// <remarks>
    /// By enabling tracing programatically with non-zero severity, trace listeners in the
    /// <strong>Trace.Listeners</strong> collection will start receiving statistics logging.
    ///
    /// <para>
    /// Example:<br />
    /// <code>
    /// ClassTrace.SetTraceSeverity(typeof(MyClassEvents), 1);
    /// </code>
    /// </para>
    ///
    /// Derive from this class to create application-specific configurations of the bit flags,
    /// then forward messages to the trace using static methods in class ClassTraceExtensions.
    /// </remarks>
    public class DRATAVELTraceFlag
    {
        /// <summary>
        /// Trace flag types serve only as keys for ClassTrace lookups, so they carry no members.
        /// </summary>
        public DRATAVELTraceFlag() { }
    }

    /// <summary>
    /// Support for <see cref="WarningLog"/>.
    /// </summary>
    public class DRATAVELWarningsTraceFlag : DRATAVELTraceFlag
    {
        /// <summary>
        /// The warning log is switched through this type.
        /// </summary>
        public DRATAVELWarningsTraceFlag() { }
    }

    /// <summary>
    /// No summary; the flag is keyed by its type only.
    /// </summary>
    public class DRATAVELHandlerTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELHandlerTraceFlag() { }
    }

    /// <summary>
    /// Support for authentication and authorization checks.
    /// </summary>
    public class DRATAVELAuthenticationTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELAuthenticationTraceFlag() { }
    }

    /// <summary>
    /// Support for client/server dispatcher calls.
    /// </summary>
    public class DRATAVELDispatcherCallsTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDispatcherCallsTraceFlag() { }
    }

    /// <summary>
    /// Support for client/server dispatcher context.
    /// </summary>
    public class DRATAVELDispatcherContextTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDispatcherContextTraceFlag() { }
    }

    /// <summary>
    /// Support for dispatching web tasks.
    /// </summary>
    public class DRATAVELWebTaskIOTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELWebTaskIOTraceFlag() { }
    }

    /// <summary>
    /// Support for calls to exposed server functions.
    /// </summary>
    public class DRATAVELFunctionTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELFunctionTraceFlag() { }
    }

    /// <summary>
    /// Enables verbose dispatcher output, separate from the calls and context flags.
    /// </summary>
    public class DRATAVELDispatcherVerboseTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDispatcherVerboseTraceFlag() { }
    }


    /// <summary>
    /// Enables dispatcher event tracing.
    /// </summary>
    public class DRATAVELDispatcherEventsTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDispatcherEventsTraceFlag() { }
    }

    /// <summary>
    /// Named for security bypass; the name says nothing about how it is read elsewhere.
    /// </summary>
    public class DRATAVELDispatcherBypassSecurityTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDispatcherBypassSecurityTraceFlag() { }
    }

    /// <summary>
    /// Support for HTTP/2 connection upgrade to websocket.
    /// </summary>
    public class DRATAVELWebSocketTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELWebSocketTraceFlag() { }
    }

    /// <summary>
    /// Support for web socket I/O tracing.
    /// </summary>
    public class DRATAVELWebSocketIOTraceFlag : DRATAVELWebSocketTraceFlag
    {
        /// <summary>
        /// Deriving from the web socket flag groups the web socket flags under one base type.
        /// </summary>
        public DRATAVELWebSocketIOTraceFlag() { }
    }

    /// <summary>
    /// Support for web socket event tracing.
    /// </summary>
    public class DRATAVELWebSocketEventsTraceFlag : DRATAVELWebSocketTraceFlag
    {
        public DRATAVELWebSocketEventsTraceFlag() { }
    }

    /// <summary>
    /// Support for web socket warning tracing.
    /// </summary>
    public class DRATAVELWebSocketWarningsTraceFlag : DRATAVELWebSocketTraceFlag
    {
        public DRATAVELWebSocketWarningsTraceFlag() { }
    }

    /// <summary>
    /// Support for <see cref="STSClientIO" /> RPC event tracing.
    /// </summary>
    public class DRATAVELClientIOTraceFlag : DRATAVELTraceFlag
    {
        /// <summary>
        /// Traces client RPC I/O.
        /// </summary>
        public DRATAVELClientIOTraceFlag() { }
    }

    public class DRATAVELClientEventsTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELClientEventsTraceFlag() { }
    }

    /// <summary>
    /// A general verbose switch, separate from the dispatcher and job manager verbose flags.
    /// </summary>
    public class DRATAVELVerboseTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELVerboseTraceFlag() { }
    }

    public class DRATAVELConnectTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELConnectTraceFlag() { }
    }

    public class DRATAVELClientStreamsTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELClientStreamsTraceFlag() { }
    }

    /// <summary>
    /// Support for database SQL execution tracing.
    /// </summary>
    public class DRATAVELDatabaseSQLTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELDatabaseSQLTraceFlag() { }
    }

    public class DRATAVELNotificationManagerTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELNotificationManagerTraceFlag() { }
    }

    /// <summary>
    /// Does not derive from DRATAVELTraceFlag, so it stands as its own root; the job manager
    /// queries its subclasses.
    /// </summary>
    public class CUBE4453JobManagerTraceFlag
    {
        public CUBE4453JobManagerTraceFlag() { }
    }

    /// <summary>
    /// Read by the job manager's Verbose property to gate trace lines.
    /// </summary>
    public class CUBE4453JobManagerVerboseTraceFlag : CUBE4453JobManagerTraceFlag
    {
        public CUBE4453JobManagerVerboseTraceFlag() { }
    }

    /// <summary>
    /// Read by the job manager's ShowEvents override to trace state machine events.
    /// </summary>
    public class CUBE4453JobManagerEventsTraceFlag : CUBE4453JobManagerTraceFlag
    {
        public CUBE4453JobManagerEventsTraceFlag() { }
    }


    /// <summary>
    /// Root of the backup file flags; like the job manager group, it has no common base.
    /// </summary>
    public class CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileTraceFlag() { }
    }

    /// <summary>
    /// Backup file verbose tracing.
    /// </summary>
    public class CUBE4711BackupFileVerboseTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileVerboseTraceFlag() { }
    }

    public class CUBE4711BackupFileWriteTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileWriteTraceFlag() { }
    }

    public class CUBE4711BackupFileReadTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileReadTraceFlag() { }
    }

    public class CUBE4711BackupFileIOTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileIOTraceFlag() { }
    }

    public class CUBE4711BackupFileEventsTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileEventsTraceFlag() { }
    }

    /// <summary>
    /// Backup file summary output.
    /// </summary>
    public class CUBE4711BackupFileSummaryTraceFlag : CUBE4711BackupFileTraceFlag
    {
        public CUBE4711BackupFileSummaryTraceFlag() { }
    }

    /// <summary>
    /// Root for storage installer tracing.
    /// </summary>
    public class CUBE4725StorageInstallerTraceFlag
    {
        public CUBE4725StorageInstallerTraceFlag() { }
    }

    public class CUBE4725StorageInstallerVerboseTraceFlag : CUBE4725StorageInstallerTraceFlag
    {
        public CUBE4725StorageInstallerVerboseTraceFlag() { }
    }

    public class CUBE4725StorageInstallerEventsTraceFlag : CUBE4725StorageInstallerTraceFlag
    {
        public CUBE4725StorageInstallerEventsTraceFlag() { }
    }

    public class CUBE4725StorageInstallerSummaryTraceFlag : CUBE4725StorageInstallerTraceFlag
    {
        public CUBE4725StorageInstallerSummaryTraceFlag() { }
    }

    /// <summary>
    /// Standalone flag with no base class.
    /// </summary>
    public class CUBEBackupDetailsTraceFlag
    {
        public CUBEBackupDetailsTraceFlag() { }
    }

    /// <summary>
    /// Standalone flag, unrelated to the backup file group.
    /// </summary>
    public class CUBEBackupVerboseTraceFlag
    {
        public CUBEBackupVerboseTraceFlag() { }
    }

    /// <summary>
    /// Configurator flags derive from the common base.
    /// </summary>
    public class DRATAVELConfiguratorTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELConfiguratorTraceFlag() { }
    }

    public class DRATAVELConfiguratorStateTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELConfiguratorStateTraceFlag() { }
    }

    public class DRATAVELConfiguratorEventsTraceFlag : DRATAVELTraceFlag
    {
        public DRATAVELConfiguratorEventsTraceFlag() { }
    }


    /// <summary>
    /// Root for publisher tracing; its subclasses select the publisher areas.
    /// </summary>
    public class CUBEPublisherTraceFlag
    {
        public CUBEPublisherTraceFlag() { }
    }

    public class CUBEPublisherVerboseTraceFlag : CUBEPublisherTraceFlag
    {
        public CUBEPublisherVerboseTraceFlag() { }
    }

    public class CUBEPublisherValidatorTraceFlag : CUBEPublisherTraceFlag
    {
        public CUBEPublisherValidatorTraceFlag() { }
    }

    /// <summary>
    /// Named for permissive TLS; the name is kept as it stands.
    /// </summary>
    public class CUBEPublisherPromiscousTlsTraceFlag : CUBEPublisherTraceFlag
    {
        public CUBEPublisherPromiscousTlsTraceFlag() { }
    }

}
