using System.Diagnostics;

namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Base class of DORLERIA application-specific trace identifiers.
    /// </summary>
    public class DORLERIAApplicationTraceFlag
    {
    }

    /// <summary>
    /// The trace flag classes have no members. They are identified only by their type, and grouped
    /// by inheriting from a base flag class.
    /// </summary>
    public class DORLERIAWarningsTraceFlag : DORLERIAApplicationTraceFlag { }

    public class DORLERIAInstructionVerboseTraceFlag : DORLERIAApplicationTraceFlag { }

    public class DORLERIAManifestBuilderValidationTraceFlag : DORLERIAApplicationTraceFlag { }

    public class DORLERIACubeDriverIOTraceFlag : DORLERIAApplicationTraceFlag { }


    /// <summary>
    /// Base class of all file system providers trace identifiers.
    /// </summary>
    public class AONFSPTraceFlag { }

    public class AONFSPEventsTraceFlag : AONFSPTraceFlag { }
    public class AONFSPIOTraceFlag : AONFSPTraceFlag { }

    public class AONFSPVerboseTraceFlag : AONFSPTraceFlag { }

    /// <summary>
    /// This flag has no base class, so it is not grouped with the application flags.
    /// </summary>
    public class DORLERIAAggregationVerboseTraceFlag { }

    /// <summary>
    /// Base class of publication trace identifiers.
    /// </summary>
    public class DORLERIAPublisherTraceFlag { }

    /// <summary>
    /// Publication flags share DORLERIAPublisherTraceFlag, so they can be addressed as one group.
    /// </summary>
    public class DORLERIAPublisherActionsTraceFlag : DORLERIAPublisherTraceFlag { }


    public class DORLERIAPublisherWarningsTraceFlag : DORLERIAPublisherTraceFlag { }


    public class DORLERIAPublisherVerboseTraceFlag : DORLERIAPublisherTraceFlag { }

    public class DORLERIAPublisherIgnoreInvalidChannelsTraceFlag : DORLERIAPublisherTraceFlag { }

    /// <summary>
    /// This flag has no base and is not part of the publisher group.
    /// </summary>
    public class DORLERIADisableAdvertisementLocationsTraceFlag { }

    /// <summary>
    /// Base class of security (cryptography) trace identifiers.
    /// </summary>
    public class DORLERIASecurityTraceFlag { }

    /// <summary>
    /// Certificate chain and summary flags belong to the security group. The certificate manager
    /// and resolver flags below are standalone.
    /// </summary>
    public class DORLERIACertificateChainTraceFlag : DORLERIASecurityTraceFlag { }

    public class DORLERIACertificateSummaryTraceFlag : DORLERIASecurityTraceFlag { }

    /// <summary>
    /// Trace switch to enable certificate manager event reporting.
    /// </summary>
    public class DORLERIACertificateManagerTraceFlag { }

    /// <summary>
    /// Trace switch to enable dynamic certificate resolution traces.
    /// </summary>
    public class DORLERIACertificateResolverTraceFlag { }


    /// <summary>
    /// Trace switch to enable certificate resolution event reporting.
    /// </summary>
    public class DORLERIACertificateResolverEventsTraceFlag { }

    /// <summary>
    /// Base class of publication protection trace identifiers.
    /// </summary>
    public class DORLERIAPublicationProtectionTraceFlag { }

    /// <summary>
    /// Verbose and events flags for publication protection share one base.
    /// </summary>
    public class DORLERIAPublicationProtectionVerboseTraceFlag : DORLERIAPublicationProtectionTraceFlag { }

    public class DORLERIAPublicationProtectionEventsTraceFlag : DORLERIAPublicationProtectionTraceFlag { }


    /// <summary>
    /// Trace switch used to indicate if the root certificate update logic 
    /// should save the issues encountered when downloading an updated policy.
    /// </summary>
    public class DORLERIARootCertificateVerboseTraceFlag { }

    /// <summary>
    /// Trace switch used to enable events indicating if the root certificate update logic 
    /// is engaged.
    /// </summary>
    public class DORLERIARootCertificateEventsTraceFlag { }

    /// <summary>
    /// Base class of file accessor trace identifiers.
    /// </summary>
    public class DORLERIAFileAccessorTraceFlag { }

    /// <summary>
    /// File accessor flags, split into events and verbose.
    /// </summary>
    public class DORLERIAFileAccessorEventsTraceFlag : DORLERIAFileAccessorTraceFlag { }

    public class DORLERIAFileAccessorVerboseTraceFlag : DORLERIAFileAccessorTraceFlag { }


    /// <summary>
    /// Base class of repository driver trace identifiers.
    /// </summary>
    public class DORLERIARepositoryDriverTraceFlag { }

    /// <summary>
    /// The only repository driver flag, for IO.
    /// </summary>
    public class DORLERIARepositoryIODriverTraceFlag : DORLERIARepositoryDriverTraceFlag { }


    /// <summary>
    /// Base class of shell infrastructure trace identifiers.
    /// </summary>
    public class DORLERIAShellTraceFlag { }

    /// <summary>
    /// Shell cleanup flag under the shell group.
    /// </summary>
    public class DORLERIAShellCleanupTraceFlag : DORLERIAShellTraceFlag { }

    /// <summary>
    /// Base class of database interface trace identifiers.
    /// </summary>
    public class AONDBTraceFlag { }

    /// <summary>
    /// Database flags split SQL text, writes, reads, IO and warnings, so each can be enabled on its
    /// own.
    /// </summary>
    public class AONDBSQLTraceFlag : AONDBTraceFlag { }

    public class AONDBWriteTraceFlag : AONDBTraceFlag { }

    public class AONDBReadTraceFlag : AONDBTraceFlag { }

    public class AONDBIOTraceFlag : AONDBTraceFlag { }

    public class AONDBWarningsTraceFlag : AONDBTraceFlag { }

    /// <summary>
    /// Enable/disable flag for project directory services.
    /// </summary>
    public class DORLERIAHostProjectDirectoryEnableFlag { }

    /// <summary>
    /// Enable/disable flag for web access.
    /// </summary>
    public class DORLERIAHostWebDAVIOTraceFlag { }

    /// <summary>
    /// Base class of message queue and channel query trace identifiers.
    /// </summary>
    public class DORLERIAMessageTraceFlag { }

    /// <summary>
    /// Message spooler and channel search flags share the message group.
    /// </summary>
    public class MessageSpoolerVerboseTraceFlag : DORLERIAMessageTraceFlag { }

    public class MessageSpoolerEventsTraceFlag : DORLERIAMessageTraceFlag { }

    public class MessageSpoolerStateTraceFlag : DORLERIAMessageTraceFlag { }

    public class MessageChannelSearchTraceFlag : DORLERIAMessageTraceFlag { }

    // XSM

    public class DataSetMapperSummaryTraceFlag { }

    /// <summary>
    /// The data set mapper flags have no common base, so each must be enabled separately.
    /// </summary>
    public class DataSetMapperEventsTraceFlag { }

    public class DataSetMapperModificationsTraceFlag { }


    /// <summary>
    /// Base class of PCK12-based security module trace identifiers.
    /// </summary>
    public class PfxSecurityTraceFlag { }

    /// <summary>
    /// The verbose protection flag for the Pfx security group.
    /// </summary>
    public class PfxProtectionVerboseTraceFlag : PfxSecurityTraceFlag { }
}
