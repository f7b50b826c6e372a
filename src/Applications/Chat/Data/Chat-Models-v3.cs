/*
 * Defines the plain data shapes passed between the chat application's callers and its handlers.
 * Command classes derive from ChatCommand and carry a request's inputs as public fields, while
 * result classes carry what a handler fills in. Most result containers derive from RecordSource<T>
 * and expose their one list through GetRecords, and ColumnDescriptor attributes tag the fields of
 * the record types. The few methods are small helpers: fluent WithFiltering and WithLocations
 * builders that create their filter set or list on first use, a constructor that derives a
 * resource identifier from a template key, and a shallow MountResult copy. No state is shared
 * between instances.
 */
using System;
using System.Collections.Generic;
using System.Web;
using QUASADEX.Commands.Database.Results;
using DORLERIA.Publications.Data;
using QUASADEX.Commands.Errors;
using DORLERIA.Collections.Data;
using System.ComponentModel.DataAnnotations;

using Applications.Chat.Data;
using Common;
using Applications.Chat.Data.Wallet;
using QUASADEX.Commands.Database.Parameters;
using Applications.Chat.Data.Abstract;
using QUASADEX.Commands;

namespace Applications.Chat.Data
{
	/// <summary>
	/// Each flag is an independent public field that stays false unless a caller sets it. Nothing
	/// here ties flags together, so combinations such as ismessagesent together with
	/// ismessagereceived are not prevented by this class.
	/// </summary>
	public class ChatItemMenuFlags
	{
		public bool issearchresult;
		public bool isworkspace;
		public bool iscontact;
		public bool ismessage;
		public bool ismessagesent;
		public bool ismessagereceived;
		public bool issharinginvitation;
		public bool ischild;
		public bool isconversation;
		public bool ischatitem;
		public bool canhonorate;
		public bool isself;
		public bool iscredential;
		public bool isroot;
		public bool iscontainer;
		public bool isreadonly;
		public bool isaccount;
		public bool isvouchertransfer;
		public bool iscoininflight;
		public bool isvoucherreceive;
		public bool isvouchertransaction;
		public bool iscointransfer;
		public bool candelete;
		public bool isposting;
		public bool cancomment;
		public bool isowner;
		public bool canreward;
		public bool ismounted;
		public bool canmount;
		public bool canview;
	}

	/// <summary>
	/// Request fields for a manifest action. Argument is typed object, so whoever reads it has to
	/// inspect or cast it at run time.
	/// </summary>
	public class ChatManifestCommand: ChatCommand
	{
		public string Action;
		public string Template;
		public string LogicalPath;
		public string CollectionURI;
		public object Argument;
		public string CountryCode;
		public string Avatar;
		public AccessControlCollection AccessControl;
		public bool WantDescriptor;

	}

    /// <summary>
    /// Read request carrying a path plus optional paging and filtering. Pagination stays null
    /// unless assigned, and Filtering stays null until assigned or until WithFiltering runs.
    /// </summary>
    public class ChatReadCommand : ChatCommand
    {
        public string Action;
		public string Discriminator;
        public string LogicalPath;
		public RecordSetPaginationParameters Pagination;
		public RecordSetFilteringParameters Filtering;
		public string Format;
		public string RenderingTemplate;
		public bool CreateIf;
		public string PublicationIdentifier;
		public bool WantParticipants;

		/// <summary>
		/// Creates the filter set on the first call and reuses it afterwards, so chained calls such
		/// as WithFiltering("Kind","a").WithFiltering("Author","b") send both pairs to one
		/// RecordSetFilteringParameters instance. It returns the same command so calls can be
		/// chained.
		/// </summary>
		public ChatReadCommand WithFiltering(string property,string condition)
		{
			Filtering = Filtering ?? new RecordSetFilteringParameters();
			// The third argument is always passed as false, so this builder gives callers no way
			// to choose it.
			Filtering.WithFilter(property,condition,false);
			return this;
		}
    }

    /// <summary>
    /// GetRecords exposes only Items as the row set. The other fields describe the item being read,
    /// its path, paging, participants, references and attachments alongside those rows.
    /// </summary>
    public class ChatReadResult : RecordSource<ChatItemData>
    {
		[ColumnDescriptor]
		public ChatItemData BaseItem;

		[ColumnDescriptor]
		public string BaseURI;

		[ColumnDescriptor("manifest-kind", true)]
		public string CollectionTemplate;

		[ColumnDescriptor("uri-info", true)]
		public string CollectionURI;

		/// <summary>
		/// Items carries no ColumnDescriptor because it is the record list itself, returned by
		/// GetRecords, rather than a column.
		/// </summary>
		public List<ChatItemData> Items;

		[ColumnDescriptor]
		public string ManifestKind;

		public string MessageIntent;

		public ChatPathSegmentList Path;
		public RecordSetPaginationResult Pagination;

		[ColumnDescriptor("participant-collection", true)]
		public List<ContactReferenceCollection> Participants;

		[ColumnDescriptor("uri-info", true)]
		public string PublicationIdentifier;

		[ColumnDescriptor("shortdatetime", true, "right", false, false, "70px")]
		public string PublicationTimeRT;

		[ColumnDescriptor("chat-item-author", true)]
		public string Author;

		[ColumnDescriptor("references-list", true)]
		public List<PublicationReference> References;
		public List<ChatAttachmentResult> Attachments;

		/// <summary>
		/// Returns the Items list itself rather than a copy. Callers enumerating it therefore see
		/// later changes to the list, and they get null when Items was never assigned.
		/// </summary>
		public override IEnumerable<Object> GetRecords()
		{
			return Items;
		}

	}

	public class ChatRenderingParameters
	{
		public string URI;

	}

	/// <summary>
	/// Path shown for a read result. The two flags travel with the segments so the receiver can
	/// switch navigation and child selection per path.
	/// </summary>
	public class ChatPathSegmentList
	{
		public List<ChatPathSegment> Segments;
		public string IconRID;
		public bool DisableNavigation;
		public bool EnableChildSelector;
	}

	public class ChatPathSegment
	{
		public string Name;
		public string DisplayName;
		public string IconRID;
		public string URI;
	}

	/// <summary>
	/// Status request. Argument and Properties are typed object, so their shape depends on Action
	/// and is only known to the code that handles it.
	/// </summary>
	public class ChatStatusCommand : ChatCommand
	{
		public string Action;
		public object Argument;
		public string RecordType;
		public string TemplateKey;
		public string UserName;
		public string ContainerName;
		public string Password;
		public string Repository;
		public string ConnectAs;
		public bool SaveSettings;
		public bool EnableAdvertisement;
		public string URI;
		public string Selector;
		public RecordSetFilteringParameters Filtering;
		public bool ResetDigid;
		public bool UseKeyStore;
		public bool UseMachineStore;
		public string RecoveryCode;
		public object Properties; 

		/// <summary>
		/// Uses the same lazy pattern as the read command's builder. The filter set is created
		/// once, each call adds its pair to it, and the third argument is always false.
		/// </summary>
		public ChatStatusCommand WithFiltering(string property,string condition)
		{
			Filtering = Filtering ?? new RecordSetFilteringParameters();
			Filtering.WithFilter(property,condition,false);
			return this;
		}
	}

	/// <summary>
	/// Wallet request. The amount travels as a VoucherAmount, while the unit also appears
	/// separately as the VoucherUnit string.
	/// </summary>
	public class ChatWalletCommand : ChatCommand
	{
		public string Action;
		public string AccountURI;
		public string AccountLabel;
		public string BlockKey;
		public string Destination;
		public string FileName;
		public RecordSetPaginationParameters Pagination;
		public string Recipient;
		public string ReferenceText;
		public string ReferenceURI;
		public string SchemeURI;
		public VoucherAmount TransactionAmount;
		public string TransferText;
		public string UserName;
		public string PublicationIdentifier;
		public string MessageIdentifier;
		public string VoucherUnit;

	}

	/// <summary>
	/// Write request. Attachments is a list of plain objects, so their element types are decided by
	/// whoever fills and reads it.
	/// </summary>
	public class ChatWriteCommand: ChatCommand
	{
		public AccessControlCollection AccessControl;
		public string Action;
		public string Argument;
		public List<Object> Attachments;
		public string CommentOnURI;
		public string Content;
		public string DisplayName;
		public string LogicalPath;
		public string Keywords;
		public string MessageDisposition;
		public string MessageIntent;
		public List<PublicationReference> References;
		public List<string> PostingPermissions;

	}

	public class ChatWriteResult
	{
		public string Destination;
		public string PublicationIdentifier;
        public string NameGenerated;
        public string NameInserted;
		public string WorkspaceURI;
	}

	public class CollectionProperties
    {
		public string FileName;
		public string ConnectionString;
		public string ContainerFile;
		public string LocalCacheDirectory;
	}

	/// <summary>
	/// Only CollectionURI carries a ColumnDescriptor. The other fields are plain data, and State
	/// uses the MountState type, unlike the string MountState field on MountStatusRecord.
	/// </summary>
	public class CollectionStatus
	{
		public AccessControlCollection ACL;

		[ColumnDescriptor("uri", true)]
		public string CollectionURI;
		public string Description;
		public string Discriminator;
		public string DisplayName;
		public bool HasUnreadItems;
		public bool IsMounted;
		public bool IsInMountTable;
		public string Kind;
		public string ManifestKind;
		public MountState State;
		public string MountPath;
		public string ActorUserName;
		public string DbgFlow;
	}

	/// <summary>
	/// GetRecords returns the Templates field itself, which is null until a caller assigns it.
	/// </summary>
	public class CollectionTemplateCollection: RecordSource<CollectionTemplateDescriptor>
	{
		public List<CollectionTemplateDescriptor> Templates;

		public override IEnumerable<object> GetRecords()
		{
			return Templates;
		}
	}

	public class CollectionTemplateDescriptor
    {
		public string TemplateKey;
		public string TemplateRID;

		/// <summary>
		/// Leaves both TemplateKey and TemplateRID null for callers that fill them in afterwards.
		/// </summary>
		public CollectionTemplateDescriptor()
        {
        }

		/// <summary>
		/// Derives the resource identifier from the key, so the two stay consistent only when the
		/// object is built through this constructor.
		/// </summary>
		public CollectionTemplateDescriptor(string key)
		{
			TemplateKey = key;
			// The doubled braces in the interpolated string produce literal braces, so key "Forum"
			// yields "{CHAT.R.CollectionTemplate.Forum}". A null key is interpolated as an empty
			// string, which gives "{CHAT.R.CollectionTemplate.}".
			TemplateRID = $"{{CHAT.R.CollectionTemplate.{key}}}";
		}
	}
	
	/// <summary>
	/// GetRecords returns Records unchanged, null when unassigned.
	/// </summary>
	public class ContactCollection: RecordSource<ContactRecord>
    {
		public List<ContactRecord> Records;

		public override IEnumerable<object> GetRecords()
		{
			return Records;
		}
	}

	public class ContactImportParameters
	{
		public string UserName;
		public string Location;
	}

	public class ContactNameList
    {
		public List<string> Names;
	}

	/// <summary>
	/// Inherits every field and column tag of PublicationProperties, so a contact row carries the
	/// publication columns plus the personal and key fields declared here.
	/// </summary>
	public class ContactRecord: PublicationProperties
	{
		[ColumnDescriptor("contact-view", false, null, false, false, null, 0, null, null, "header")]
		public string UPN;
		[ColumnDescriptor]
		public string FirstName;
		[ColumnDescriptor]
		public string LastName;
		[ColumnDescriptor]
		public string EmailAddress;
		[ColumnDescriptor]
		public string PhoneNumber;
		[ColumnDescriptor]
		public string StreetAddress;
		[ColumnDescriptor]
		public string PostalCode;
		[ColumnDescriptor]
		public string Locality;
		[ColumnDescriptor]
		public string CountryCode;
		[ColumnDescriptor]
		public string AvatarURI;
		[ColumnDescriptor]
		public bool HasPrivateKey;

		[ColumnDescriptor("hex-string")]
		public string KeyIdentifier;
		/// <summary>
		/// Declared as a string, unlike the bool Is- fields around it, so code reading it must
		/// treat it as text.
		/// </summary>
		[ColumnDescriptor]
		public string IsTrustedName;
		[ColumnDescriptor]
		public bool IsInContacts;
		[ColumnDescriptor]
		public bool IsBuiltInGroup;
		[ColumnDescriptor]
		public bool IsManifestAvailable;

		[ColumnDescriptor("certificate-list", true, null, false, false, "7cm")]
		public CertificateList Certificates;
	}

	/// <summary>
	/// The parameterless constructor leaves UPN null, and the other constructor sets it from its
	/// argument with no checks.
	/// </summary>
	public class ContactReference
	{
		public string UPN;
		public ContactReference() { }
		public ContactReference(string upn) { UPN = upn; }
	}

	/// <summary>
	/// Groups member references under one role. The same type is used for read participants,
	/// message recipients and search signers.
	/// </summary>
	public class ContactReferenceCollection
	{
		public string Role;
		public string RoleRID;
		public List<ContactReference> Members;
	}

	public class CredentialExportResult
	{
		public string TransferCode;
		public string RepositoryLocation;
		public string UserName;
		public string QRURI;
	}

	/// <summary>
	/// Reports key and certificate state for one user. CanExport and CanImport are separate flags,
	/// so both, either or neither may be set.
	/// </summary>
	public class CredentialStatus
    {
		public bool HasPrivateKey;
		public string UPN;
		public CertificateStatus Certificate;

		public bool CanExport;
		public bool CanImport;
		public string WorkspaceURI;
	}

	public class CredentialTransferParameters
	{
		public string TransferCode;
		public string UserName;
		public string Location;
    }

	/// <summary>
	/// FileSize holds the raw byte count without a column tag, and the displayed size column is the
	/// separate string FileSizeRID.
	/// </summary>
	public class FileProperties
    {
		[ColumnDescriptor("uri")]
		public string URI;
		public long FileSize;

		[ColumnDescriptor(null, false, "right")]
		public string FileSizeRID;
		[ColumnDescriptor("shortdatetime")]
		public DateTime CreationTime;
		[ColumnDescriptor("shortdatetime")]
		public DateTime ChangeTime;
		[ColumnDescriptor("contact-view")]
		public string Author;
		public string ContentType;
		public string ContentTemplate;

		public List<Object> Actions;
	}

	public class FileUploadResult
	{
		public string WorkspaceURI;
		public string EmbeddingTemplate;
		public string DisplayName;
		public string Description;
		public string IconRID;
    }

	/// <summary>
	/// GetRecords returns Files as is, null when unassigned.
	/// </summary>
	public class FileUploadResultCollection: RecordSource<FileUploadResult>
	{
		public List<FileUploadResult> Files;

		public override IEnumerable<object> GetRecords()
		{
			return Files;
		}
	}

	/// <summary>
	/// Items is initialised to an empty list, so unlike most collections here GetRecords returns an
	/// empty sequence rather than null when nothing was added.
	/// </summary>
	public class ManifestCollection: RecordSource<ManifestResult>
	{
		public string URI;
		public List<ManifestResult> Items = new List<ManifestResult>();

		public override IEnumerable<object> GetRecords()
        {
			return Items;
        }
	}

	/// <summary>
	/// Content is an untyped object whose meaning is described by ContentType and ResultKind, so
	/// readers dispatch on those strings.
	/// </summary>
	public class ManifestResult
    {
		public string URI;
		public string ResultKind;
		public Object Content;
		public string ContentType;
		public int Priority;
		public List<string> RenderingTemplates;
		public List<string> Keywords;
		public List<PublicationTemplate> PublicationOptions;
		public bool CanModify;
		public bool IsOwner;
		public bool IsWritable;
		public string MountPathProposed;
		public string CollectionURI;
		public string CollectionTemplate;

	}

	public class MessageAttachment
    {
		public string FileName;
		public string Content;
	}

	/// <summary>
	/// TotalCount is set independently of Messages. Nothing here keeps it equal to Messages.Count,
	/// so it can report more messages than the list holds.
	/// </summary>
	public class MessageCollection: RecordSource<MessageHeader>
	{
		public List<Object> Actions;
		public List<MessageHeader> Messages;
		public int TotalCount;
		public override IEnumerable<object> GetRecords()
		{
			return Messages;
		}
	}

	/// <summary>
	/// Adds message routing fields to the inherited publication columns. Recipients is the
	/// structured form, while RecipientSList is a separate string tagged for contact view.
	/// </summary>
	public class MessageHeader: PublicationProperties
	{
		[ColumnDescriptor("contact-view", true, null, false, false, "7cm", 0, null, null, "property")]
		public string Sender;

		[ColumnDescriptor("contact-view")]
		public string RecipientSList;

		[ColumnDescriptor(null, true, null, false, false, "7cm", 0, null, null, "property")]
		public ContactReferenceCollection Recipients;
		[ColumnDescriptor]
		public string MessageIntent;
		[ColumnDescriptor]
		public string CollectionTemplate;
		[ColumnDescriptor]
		public string MessageDisposition;

		[ColumnDescriptor("uri-info")]
		public string ConversationRoot;

		[ColumnDescriptor("uri-info")]
		public string InResponseTo;
		[ColumnDescriptor]
		public string ForwardedFrom;
		[ColumnDescriptor(null, false, null, true)]
		public string RowCssClass;
		[ColumnDescriptor]
		public string ChannelID;
		[ColumnDescriptor("message-indicators", true, null, false, false, "2cm", -16, null, null, "header")]
		public List<string> Indicators;
	}

	public class MountCommand: ChatCommand
    {
		public string Action;
		public string Actor;
		public string CollectionURI;
		public bool CreateIf;
		public bool MakePersistent;
		public string MountPath;
		public string Location;
	}

	/// <summary>
	/// Outcome of a mount request. MountPath and ExistingMountPath are separate fields, so both can
	/// be reported at once.
	/// </summary>
	public class MountResult
    {
		public bool CanMount;
		public bool CanCreate;
		public string CollectionURI;
		public bool IsMounted;
		public bool IsAvailable;
		public bool IsRepositoryWritable;
		public string ManifestKind;
		public string MountPath;
		public ChatPathSegmentList MountPathSegments;
		public PublicationProperties Properties;
		public string ExistingMountPath;
		public string MasterLocation;
		public string ActorUserName;

		/// <summary>
		/// MemberwiseClone copies field values. Strings and flags are therefore independent in the
		/// copy, but MountPathSegments and Properties still refer to the same objects, so editing a
		/// segment through the clone also changes the original.
		/// </summary>
		public MountResult Clone() => (MountResult) MemberwiseClone();
	}

	/// <summary>
	/// Actions sit beside the record list and are not returned by GetRecords.
	/// </summary>
	public class MountStatusCollection: RecordSource<MountStatusRecord>
	{
		public List<Object> Actions;
		public List<MountStatusRecord> Records;

		public override IEnumerable<object> GetRecords()
		{
			return Records;
		}
	}

	/// <summary>
	/// One row per mount entry. MountState here is a string, distinct from the MountState type used
	/// by CollectionStatus.
	/// </summary>
	public class MountStatusRecord
	{
		[ColumnDescriptor("actions", true, null, false, false, "20px", 0, null, null, "header")]
		public List<Object> Actions; 

		[ColumnDescriptor("mount-state", true, null, false, false, "24px", 0, null, "", "header")]
		public string MountState; 

		[ColumnDescriptor(null, true)]
		public string MountMode; 

		[ColumnDescriptor(null, true)]
		public string MountPath; 

		[ColumnDescriptor(null, true)]
		public string ManifestKind; 

		[ColumnDescriptor("chat-display-name", true, null, false, false, null, 0, null, null, "header")]
		public string DisplayName;

		[ColumnDescriptor]
		public string Description;

		[ColumnDescriptor("shortdatetime", true)]
		public DateTime FirstMounted;

		[ColumnDescriptor("uri-info")]
		public string CollectionURI;
		#region repos
		[ColumnDescriptor(null, true)]
		public RepositoryList Repositories;
		#endregion
	}

	/// <summary>
	/// GetRecords returns Indications as is, null when unassigned.
	/// </summary>
	public class NotificationCollection: RecordSource<NotificationIndication>
	{
		public List<NotificationIndication> Indications;
		public override IEnumerable<object> GetRecords()
		{
			return Indications;
		}
	}

	/// <summary>
	/// Parameters is an untyped object, so its shape depends on Kind and is interpreted by the
	/// reader.
	/// </summary>
	public class NotificationIndication
	{
		public string Kind;
		public string Header;
		public string Instance;
		public string Content;
		public string Body;
        public DateTime EventTime;
        public string SenderQN;
		public List<Object> Actions;
        public string ReceiptStatus;
		public Object  Parameters;
	}

	/// <summary>
	/// Declares no members, so an instance carries no data beyond its type.
	/// </summary>
	public class NotificationStatus
	{
	}

	/// <summary>
	/// GetRecords returns Items, null when unassigned.
	/// </summary>
	public class PostingCollection : RecordSource<PostingRecord>
	{
		public List<PostingRecord> Items;

		public override IEnumerable<object> GetRecords()
		{
			return Items;
		}
	}

	public class PostingRecord
    {
		public string WorkspaceURI;
	}

	/// <summary>
	/// GetRecords returns the FileProperties list, null when unassigned.
	/// </summary>
	public class PropertiesResult: RecordSource<FileProperties>
	{
		public List<FileProperties> Items;

		public override IEnumerable<object> GetRecords()
		{
			return Items;
		}
	}

	/// <summary>
	/// Base record for ContactRecord and MessageHeader. Every column tagged here also appears on
	/// those subclasses, so changing a tag affects both.
	/// </summary>
	public class PublicationProperties
    {
		[ColumnDescriptor("actions", true, null, false, false, "20px", -100, null, null, "header")]
		public List<Object> Actions;

		[ColumnDescriptor("uri-info")]
		public string CollectionURI;
		[ColumnDescriptor]
		public string Kind;

		[ColumnDescriptor("uri")]
		public string SubjectURI;

		[ColumnDescriptor("uri", false, null, false, false, null, 10)]
		public string WorkspaceURI;

		[ColumnDescriptor]
		public string CommonName;

		[ColumnDescriptor("chat-display-name", true, null, false, false, "8cm", -20, null, null, "header")]
		public string DisplayName;

		[ColumnDescriptor("text-resource", false, null, false, false, null, -10)]
		public string Description;

		[ColumnDescriptor]
		public string Keywords;
		[ColumnDescriptor]
		public string LogoURI;

		[ColumnDescriptor("text-resource")]
		public string IconRID;
		[ColumnDescriptor]
		public string MainContentURI;

		[ColumnDescriptor("uri-info")]
		public string PublicationIdentifier;

		[ColumnDescriptor("hex-string")]
		public string PublicationContentKey;

		[ColumnDescriptor]
		public string RevenueAccountURI;

		[ColumnDescriptor("chat-item-author")]
		public string Author;

		[ColumnDescriptor("datetime-minutes", true, null, false, false, "120px", -15)]
		public string PublicationTime;

		[ColumnDescriptor]
		public string ContentKey20;
		[ColumnDescriptor]
		public bool EnableComments;
		[ColumnDescriptor]
		public AccessControlCollection AccessControl;
		[ColumnDescriptor]
		public UriCollection Repositories;
		[ColumnDescriptor]
		public ServiceCollection Services;
		[ColumnDescriptor]
		public UriCollection Publishers;
    }

	/// <summary>
	/// Result of a publication reward. Only AccountURI, Amount and Recipient carry column tags; the
	/// other three fields are plain data.
	/// </summary>
	public class PublicationRewardResult
	{
		[ColumnDescriptor("contact-view", true)]
		public string AccountURI;

		[ColumnDescriptor("amount-right", true)]
		public VoucherAmount Amount;

		[ColumnDescriptor("contact-view", true)]
		public string Recipient;
		public string DisplayName;
		public string Destination;
		public string PublicationIdentifier;
	}

	/// <summary>
	/// Publication state for a single record. The times and keys are kept as strings.
	/// </summary>
	public class PublicationStatus
	{
		[ColumnDescriptor("datetime-minutes", true, null, false, false, "4cm")]
		public string PublicationTimeRT;

		[ColumnDescriptor("repository-uri", true, null, false, false, "5cm")]
		public string RepositoryURI;

		[ColumnDescriptor("uri", true, null, false, false, "6cm")]
		public string AnchorKey20;
		[ColumnDescriptor]
		public string ContentKey20;
	}

	/// <summary>
	/// GetRecords returns Publications, null when unassigned.
	/// </summary>
	public class PublicationStatusCollection: RecordSource<PublicationStatus>
	{
		public List<PublicationStatus> Publications;

		public override IEnumerable<object> GetRecords()
		{
			return Publications;
		}
	}

	public class PublicationTemplate
    {
		public AccessControlCollection DefaultAccessControl;
		public string PublicationType;
		public string Header;
	}

	/// <summary>
	/// Has no access modifier, so this class is internal and only usable inside its own assembly.
	/// </summary>
	class RenderingData
    {
		public ChatRenderingTemplate RenderingTemplate;
		public string MainContentURI;
	}

	/// <summary>
	/// Describes one offered repository. IsSelected marks the chosen entry within a
	/// RepositoryAdvertisementCollection.
	/// </summary>
	public class RepositoryAdvertisement
    {
		public string DisplayName;
		public string Description;
		public string HomePageURI;
		public bool IsSelected;
		public string Location;
		public string LogoURI;
	}

	/// <summary>
	/// GetRecords returns Items, null when unassigned.
	/// </summary>
	public class RepositoryAdvertisementCollection: RecordSource<RepositoryAdvertisement>
    {
		public List<RepositoryAdvertisement> Items;

		public override IEnumerable<object> GetRecords()
		{
			return Items;
		}
	}

	/// <summary>
	/// GetRecords returns the Status list. Actions travels alongside it and is not part of the
	/// rows.
	/// </summary>
	public class RepositoryCollection: RecordSource<RepositoryConnectionStatus>
    {
		public List<Object> Actions;
		public List<RepositoryConnectionStatus> Status;
		public override IEnumerable<object> GetRecords()
		{
			return Status;
		}
	}

	/// <summary>
	/// Quota appears twice: as long values in ActiveQuota and AssertedQuota, and as display strings
	/// in QuotaAsserted and QuotaUsed. Nothing here keeps the two forms in step.
	/// </summary>
	public class RepositoryConnectionStatus
    {
		[ColumnDescriptor("actions", true, null, false, false, "20px", 0, null, null, "header")]
		public List<Object> Actions;
		[ColumnDescriptor("repository-uri", true, null, false, false, "6cm", 0, null, null, "header")]
		public string Location; 

		[ColumnDescriptor("uri")]
		public string LocationURL; 
		[ColumnDescriptor]
		public string DisplayName; 

		[ColumnDescriptor("contact-view", true)]
		public string Owner; 
		[ColumnDescriptor]
		public string LogoURI; 
		[ColumnDescriptor]
		public string SessionIdentifier;

		[ColumnDescriptor("connection-status", true, null, false, false, "24px", 0, null, "", "header")]
		public bool IsConnected;
		[ColumnDescriptor(null, false, null, false, false, "24px")]
		public bool IsWritable; 
		[ColumnDescriptor(null, false, null, false, false, "12mm")]
		public string GeneralAccess; 
		[ColumnDescriptor]
		public ErrorInfo Error; 
		[ColumnDescriptor]
		public string Implementation; 
		[ColumnDescriptor]
		public string StorageKey; 

		[ColumnDescriptor(null, false, "right")]
		public long ActiveQuota; 

		[ColumnDescriptor(null, false, "right")]
		public long AssertedQuota; 

		[ColumnDescriptor("contact-view", true)]
		public string ConnectedAs;

		[ColumnDescriptor(null, true, "right")]
		public string CapacityAvailable; 

		[ColumnDescriptor(null, false, "right")]
		public string CapacityPurchased;

        [ColumnDescriptor(null, false, "right")]
        public string CapacityUsed; 

		[ColumnDescriptor(null, false, "right")]
		public string QuotaAsserted;

        [ColumnDescriptor(null, true, "right")]
        public string QuotaUsed; 
		[ColumnDescriptor]
		public string Disposition;
		[ColumnDescriptor]
		public int SearchPriority;
	}

	/// <summary>
	/// List of repository locations. Locations stays null until assigned or until WithLocations
	/// runs.
	/// </summary>
	public class RepositoryList
	{
		public List<string> Locations;
		/// <summary>
		/// Creates the list on first use and appends every element without checking for duplicates.
		/// For example, Locations ["a"] followed by WithLocations(["a","b"]) gives ["a","a","b"]. A
		/// null argument makes the foreach throw NullReferenceException after the list has already
		/// been created.
		/// </summary>
		public RepositoryList WithLocations(IEnumerable<string> uris)
		{
			Locations = Locations ?? new List<string>();
			foreach(var uri in uris) Locations.Add(uri);
			return this;
		}
	}

	/// <summary>
	/// Voucher request. Capacity and quota are requested as strings, so any parsing happens in the
	/// code that handles the command.
	/// </summary>
	public class RepositoryVoucherCommand : ChatCommand
    {
		public string Action;
		public string ActorUserName;
		public string Location;
		public string CapacityRequested;
		public string QuotaRequested;
		public string VoucherCode;
	}

	/// <summary>
	/// Purchase outcome. ErrorMessage and PurchaseSuccessful are separate fields, so both need
	/// checking.
	/// </summary>
	public class RepositoryVoucherResult
	{
		public string CapacityLimit;
		public string QuotaLimit;
		public string ErrorMessage;
		public bool CanPurchase;
		public string IndicationRID;
		public string CapacityPurchased;
		public string QuotaPurchased;
		public bool PurchaseSuccessful;
	}

	/// <summary>
	/// Search request. Filtering has no builder here, so callers assign it directly.
	/// </summary>
	public class SearchCommand: ChatCommand
	{
		public string Action;
		public string SearchText;
		public RecordSetFilteringParameters Filtering;
		public string Location;
	}

	/// <summary>
	/// Only Actions, Author, Properties, ContentRepositories and Signers carry column tags. The
	/// identifiers and title between them are plain data.
	/// </summary>
	public class SearchResult
	{
		[ColumnDescriptor("actions", true, null, false, false, "20px", -100, null, null, "header")]
		public List<Object> Actions;

		[ColumnDescriptor("chat-item-author", true)]
		public string Author;

		public string SearchResultURI;
		public string SubjectURI;
		public string PublicationKind;
		public string PublicationIdentifier;
		public string KindIconRID;
		public string LogoURI;
		public string Title;

		[ColumnDescriptor]
		public PublicationProperties Properties; 

		[ColumnDescriptor(null, true)]
		public RepositoryList ContentRepositories;

		[ColumnDescriptor(null, true)]
		public ContactReferenceCollection Signers;
	}

	/// <summary>
	/// Repositories sits beside the result rows and is not returned by GetRecords, which yields
	/// Results only.
	/// </summary>
	public class SearchResultCollection: RecordSource<SearchResult>
	{
		public RepositoryList Repositories;
		public List<SearchResult> Results;
		public override IEnumerable<object> GetRecords()
		{
			return Results;
		}
	}

	/// <summary>
	/// Security request. Each field is a plain string, so which ones must be present depends on
	/// Action.
	/// </summary>
	public class SecurityCommand : ChatCommand
    {
		public string Action;
		public string LogicalPath;
		public string Password;
		public string TransferCode;
		public string UserName;
		public string Repository;
	}
}
