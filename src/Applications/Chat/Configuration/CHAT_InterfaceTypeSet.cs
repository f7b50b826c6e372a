/*
 * Returns one fixed array of interface data types through ITypeSet.GetTypes. The array is built
 * once, at type initialization, and each call hands back that same instance in declaration order.
 * Entries come from three roots: the Data namespaces under Applications.Chat and the QUASADEX and
 * DORLERIA libraries. A type that is renamed or moved in any of them breaks its typeof entry at
 * compile time, not at run time.
 */
namespace Applications.Chat.Configuration;

using System;
using System.Collections.Generic;

using Common;


/// <summary>
/// Types the chat interface exchanges, handed out through ITypeSet. A data type that is sent or
/// received but not listed here may not be known to the serializer or the interface. The list
/// covers commands, results, wallet and dashboard data, and some library types from QUASADEX and DORLERIA
/// that cross the interface as they are. Keep a new type beside its related entries, and remove one
/// only when nothing sends it any longer.
/// </summary>
class CHAT_InterfaceTypeSet: ITypeSet
{
    /// <summary>
    /// Unqualified Data names resolve through the enclosing Applications.Chat namespace, so
    /// Data.ChatItemData means Applications.Chat.Data.ChatItemData.
    /// </summary>
    static readonly Type[] _types = [
		
		typeof(QUASADEX.Commands.Database.Results.RecordSetPaginationResult),
typeof(QUASADEX.Commands.Database.Parameters.RecordSetPaginationParameters),
typeof(QUASADEX.Commands.Database.Parameters.RecordSetFilterArgument),
typeof(QUASADEX.Commands.Database.Parameters.RecordSetFilteringParameters),
typeof(QUASADEX.Commands.Database.RecordSetDescriptor),
typeof(Data.ChatPathSegment),
typeof(Data.ChatPathSegmentList),
typeof(Data.ChatItemData),
typeof(Data.ChatReadResult),
typeof(Data.ChatErrorInfo),
typeof(Data.ChatReadCommand),
typeof(Data.ChatRenderingParameters),

typeof(Data.ChatWriteCommand),
typeof(Data.ChatWriteResult),
typeof(Data.ChatCreateCommand),
typeof(Data.ChatCreateResult),
typeof(Data.ChatStatusCommand),




typeof(Data.PropertiesResult),



        typeof(Data.CertificateDisposition),
        typeof(Data.CertificateStatus),
typeof(Data.FileProperties),

typeof(Data.PublicationProperties),
typeof(Data.PublicationStatus),
typeof(Data.PublicationStatusCollection),


typeof(Data.ContactRecord),
typeof(Data.ContactCollection),

typeof(Data.ManifestResult),
typeof(Data.ManifestCollection),

typeof(Data.ChatManifestCommand),

typeof(Data.RepositoryCollection),
typeof(Data.RepositoryConnectionStatus),
typeof(Data.CollectionTemplateDescriptor),
typeof(Data.CollectionTemplateCollection),



typeof(Data.CollectionProperties),
typeof(Data.SearchCommand),
typeof(Data.SearchResult),
typeof(Data.SearchResultCollection),

typeof(Data.FileUploadResult),
typeof(Data.FileUploadResultCollection),

typeof(Data.AccessControlEntry),
typeof(Data.AccessControlCollection),




typeof(Data.SessionStatusResult),




typeof(Data.SecurityStatusCollection),



typeof(DORLERIA.Security.Data.SecurityContainerResult),
typeof(Data.SecurityContainerCollection),




typeof(Data.AuthenticationProvider),
typeof(Data.AuthenticationProviderListing),
typeof(Data.AuthenticationSettings),
typeof(Data.ChatCommandID),
typeof(Data.ActionCommandIDList),
typeof(Data.NotificationIndication),




typeof(Data.NotificationStatus),





typeof(Data.UILogMessage),
typeof(Data.UILogMessageCollection),
typeof(Data.UILogResult),

typeof(QUASADEX.Commands.Errors.ExceptionErrorInfo),



typeof(Data.CollectionStatus),


typeof(DORLERIA.Security.Data.SecurityStatusResult),
typeof(Data.MessageHeader),
typeof(Data.MessageCollection),

typeof(Data.ContactReference),



typeof(DORLERIA.Publications.Data.PublicationReference),

typeof(Data.ChangeNotificationRecord),
typeof(Data.ChangeNotificationCollection),
typeof(Data.UIStatusIndication),
typeof(Data.SecurityCommand),
typeof(Data.CredentialStatus),
typeof(Data.CredentialExportResult),
typeof(Data.ChatWalletCommand),

typeof(Data.Wallet.VoucherAmount),
typeof(Data.Wallet.AccountInfo),
typeof(Data.Wallet.AccountInfoCollection),
typeof(Data.WalletStatusResult),
typeof(Data.VoucherSchemeInfo),
typeof(Data.VoucherSchemeInfoCollection),
typeof(Data.Wallet.AccountDisposition),
typeof(Data.Wallet.VoucherUnitDescriptor),
typeof(Data.Wallet.VoucherUnitCollection),


typeof(Data.Wallet.TransferResult),
typeof(Data.Wallet.TransferStatus),



typeof(Data.Wallet.AccountHistoryRecord),
typeof(Data.Wallet.AccountHistoryCollection),

typeof(Data.Wallet.ReceiveDecodeResult),

typeof(Data.Wallet.ReceiveStatus),
typeof(Data.Wallet.ReceiveResult),


typeof(Data.MessageAttachment),

typeof(Data.Wallet.Abstract.WalletElement),
typeof(Data.Wallet.WalletCaptureResult),
typeof(Data.Wallet.WalletCoinStatus),
typeof(Data.Wallet.WalletTransferReport),
typeof(Data.Wallet.WalletReportCollection),
typeof(Data.Wallet.WalletCoinTransferredTo),
typeof(Data.Wallet.WalletAccountParameters),
typeof(Data.UriInfoResult),
typeof(Data.DIGID.DigidDisposition),



typeof(Data.DIGID.DigidStatusResult),
typeof(Data.CredentialSource),



typeof(Data.ChatAttachmentResult),
typeof(Data.UriItem),
typeof(Data.UriCollection),
typeof(Data.URIs.RepositoryUri),

typeof(Data.MountStatusRecord),
typeof(Data.MountStatusCollection),
typeof(Data.MountCommand),

typeof(Data.MountResult),
typeof(DORLERIA.Publications.Data.ServiceDescriptor),
typeof(Data.ServiceCollection),
typeof(Data.Abstract.DashboardBucket),
typeof(Data.WorkspaceBucketCollection),
typeof(Data.WorkspaceBucketQuery),
typeof(Data.Dashboard.SomeDashboardBucket),
typeof(Data.Dashboard.CollectionBucket),
typeof(Data.Dashboard.ContactBucket),
typeof(Data.Dashboard.RepositoryBucket),

typeof(Data.RepositoryVoucherCommand),
typeof(Data.RepositoryVoucherResult),
typeof(Data.PostingRecord),
typeof(Data.PostingCollection),
typeof(Data.PublicationRewardResult),
typeof(Data.ChatIndication),

typeof(Data.ContactNameList),
typeof(Data.CertificateList),

       typeof(Data.WorkspaceStatus),

       typeof(Data.RepositoryAdvertisement),
       typeof(Data.RepositoryAdvertisementCollection),

       typeof(Data.Wallet.VxUriNotification),
       typeof(Data.NotificationCollection),

       typeof(DORLERIA.Publications.Data.PublicationStatusRecord),
       typeof(DORLERIA.Publications.Data.PublicationStatusResult),
       typeof(DORLERIA.Publications.Data.PublicationHistoryRecord),
       typeof(DORLERIA.Publications.PublicationEventKind),

       typeof(Data.Dashboard.PostingBucket),


       typeof(Data.Dashboard.MessageBucket),

	   typeof(Data.CredentialTransferParameters),
	   typeof(Data.ContactImportParameters)

    ];

    /// <summary>
    /// Returns the static array itself rather than a copy, so no allocation happens per call and
    /// every caller sees the same entries.
    /// </summary>
    public IEnumerable<Type> GetTypes() => _types;

}
