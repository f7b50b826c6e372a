/*
 * Collects the core DORLERIA component types and hands them to whatever consumes ITypeSet
 * implementations. The list lives in a single static read-only array that is filled once, when the
 * class is first used, and then shared by all instances. The inline comments group the entries
 * into namespaces, content and streams, serializers, extensions, namespace strategies,
 * repositories, the local file system, interfaces and later additions. Because typeof accepts any
 * kind of type, the list mixes concrete classes, extension holders, exceptions, flags and abstract
 * contracts. Some entries, such as IPublicationManifest and IRepositoryMonitor, also appear in
 * other sets, so anything that merges sets may see the same type more than once.
 */
using Common;
using DORLERIA.Changes;
using C=DORLERIA.Content;
using CS=DORLERIA.Content.Streams;
using DORLERIA.Serialization;
using DORLERIA.Namespaces;
using DORLERIA.Interfaces;
using DORLERIA.Repositories;
using Streams=DORLERIA.Streams;
using System;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Content.Streams;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;
using DORLERIA.Converters;
using DORLERIA.Namespaces.Strategies;
using DORLERIA.Publications;
using DORLERIA.Security;
using DORLERIA.Local;
using DORLERIA.Validation;
using DORLERIA.Exceptions;
using DORLERIA.Publications.Data;
using DORLERIA.Manifest;
using DORLERIA.Collections.Data;
using DORLERIA.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Streams;
using DORLERIA.Security.Data;
using DORLERIA.Messages;
using DORLERIA.Notifications;
using System.Collections.Generic;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication;
using DORLERIA.Replication.Data;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_ComponentTypeSet : ITypeSet
		{private static readonly Type[]	_types = new Type[]
											{//06.federation
											
											//DORLERIA namespace architecture.
											typeof(DORLERIA.Namespaces.Namespace)
											, typeof(DORLERIA.Namespaces.SynchronizedNamespace)
											, typeof(DORLERIA.Namespaces.RootNamespace)
											, typeof(DORLERIA.Namespaces.NamespaceComparer)
											, typeof(DORLERIA.Changes.ChangeFiltration)

											//Content and Stream architecture.
											, typeof(C.InterchangeContent)
											, typeof(C.AdHocStreamContent)
											, typeof(IEncryptedContentReadStream)
											, typeof(IEncryptedContentWriteStream)

											//Serializers
											, typeof(XmlChangeSetSerializer)

											//Component extensions.
											, typeof(DORLERIA.Extensions.NamespaceExtensions)
											, typeof(DORLERIA.Extensions.NamespaceNodeExtensions)
											, typeof(DORLERIA.Extensions.XmlChangeSetExtensions)
											
											, typeof(DORLERIA.Extensions.DateTimeExtensions)
											, typeof(ExternalBindingContent)
											, typeof(TextContent)
											
											//Execution context architecture.
											, typeof(AnchorData)
											, typeof(AnchorDataConverter)
											, typeof(AnchorDataSerializer)
											, typeof(SnapshotCreateParameters)

											//Namespace strategies
											, typeof(CopyNamespaceComparerStrategy)
											, typeof(DefaultNamespaceComparerStrategy)
											, typeof(ForceNamespaceComparerStrategy)
											, typeof(UpdateNamespaceComparerStrategy)

											//Transaction repository.
											, typeof(IObjectRepository)
											, typeof(VolatileStreamRepository)
											, typeof(StaticStreamContentFactory)
											
											//Legacy
											, typeof(ObservableNamespace)

											//Local file system
											, typeof(LocalFileSystemMonitor)
											, typeof(LocalFileSystemNamespace)
											, typeof(FileStoreIOTraceFlag)
											, typeof(CubeStoreTraceFlag)

											//Interfaces
											, typeof(IStreamRepository4292)
											, typeof(IStreamRepositoryAsync)
											, typeof(IPublicationService)
											, typeof(IPublicationEnumerator)
											, typeof(IRepositoryConnectivity)
											, typeof(IDynamicContentSource)
											, typeof(ContentTypeConverter)
											, typeof(IStreamRepositoryEnumerable)
											, typeof(IStreamRepositoryStreamInfo)
											, typeof(IRepositoryLocator)
											, typeof(IStreamContent)

											, typeof(StreamContentExtensions)
											, typeof(RepositoryLocatorExtensions)

											//06.fedeartion.
											, typeof(INamespaceRepositorySelector)
											, typeof(INamespaceWithContainerSupport)
											, typeof(INamespaceChangeSetStores)
											, typeof(INamespaceEvents)
											, typeof(ICertificateManager)
											, typeof(DORLERIAManifestTraceFlag)
											, typeof(IRepositoryStatusInquiry)
											, typeof(PublicationOperations)
											, typeof(DORLERIA.Publications.Data.PublicationResultCollection)
											, typeof(DORLERIA.Extensions.FileSystemOperations)
											, typeof(DORLERIAConfiguration)
											, typeof(DORLERIA.Diagnostics.ObjectIDFactory)
											, typeof(ICertificateResolver)
											, typeof(RepositoryBindParameters)
											, typeof(SimpleRepositoryAccessContext)
											, typeof(CertificateUnresolvedException)
											, typeof(UserNameValidator)
											, typeof(RepositoryUriValidator)
											, typeof(InvalidPasswordException)
											, typeof(DORLERIAApplicationTraceFlag)
											, typeof(PublicationManifestHeader)
											, typeof(PublicationSearchResult)
											, typeof(ManifestKind)
											, typeof(ManifestKindClassifier)
											, typeof(CollectionUriValidator)
											, typeof(CollectionInaccessibleException)
											, typeof(IFileSystemProjector)
											
											, typeof(RepositoryLocatorList)

											, typeof(ISecurityTransfer)
											//New code.
											, typeof(IDistributedLockingService)
											, typeof(FileModeExtensions)
											, typeof(MessageChannelBinding)
											, typeof(CertificateLookupResult)
											, typeof(RepositoryTraceFlag)
											, typeof(BuiltInResourceMapper)
											, typeof(CertificateTrustAssertion)
											, typeof(RepositoryAdResult)
											, typeof(RepositoryAdCollection)
											
											, typeof(StreamContentTraceFlag)
											, typeof(IFileAccessor)
											, typeof(PublicationReference)
											, typeof(SharingParticipant)
											, typeof(SharingRole)
											, typeof(INotificationService)
											
											, typeof(IMessageSpooler)

											, typeof(RepositoryDriverFactory)
											, typeof(ISubscriptionService)
											, typeof(RepositorySettings)
											, typeof(IRepositoryPreferences)
											, typeof(PublicationACL)
											, typeof(TransformationRules)
											, typeof(IPublicationManifest)
											, typeof(IRepositoryMonitor)

											, typeof(IManifestSource)
											, typeof(IManifestEntry)
											, typeof(ICollectionManagerBase)
											, typeof(IWorkspace)

											, typeof(IAggregateStreamContent)
											, typeof(IMountManager)
											, typeof(MountMode)
											, typeof(MountTableRecord)
											, typeof(MountTableResult)
											, typeof(ICollectionHost)
											, typeof(CollectionMountParameters)
											, typeof(CollectionMountStatus)
											
											,typeof(ServiceDescriptor)
											,typeof(IWorkspaceServices)
											,typeof(IContactManager)
											,typeof(UriDiscriminator)
											,typeof(PostingResult)
											,typeof(IPostingManager)
											,typeof(IDashboardManager)
											,typeof(IPublicationProtection)
											,typeof(CryptogramSource)
											,typeof(IContactReference)
											,typeof(DORLERIAStatisticsCollector)
											, typeof(InvalidHostResponseException)
											, typeof(ChannelAdviceException)
											, typeof(ChannelValidationException)
											, typeof(PublicationRegistrationException)
											, typeof(ManifestRegistrationException)
											, typeof(CertificateTrustException)
											, typeof(ProgressReportEventHandler)
											, typeof(IProgressReportingSink)
											, typeof(IRetentionControl)
											, typeof(NotificationEventHandler)
											, typeof(INotificationManager)
											, typeof(NotificationDispatcher)
											, typeof(INotificationAcquirer)
											, typeof(DORLERIA.Notifications.Abstract.NotificationInfoBase)
											, typeof(IPublicationManager)
											
											, typeof(ReplicationIdentifiers)
											,typeof(PfxProtectionVerboseTraceFlag)
											, typeof(INotificationStore)
											, typeof(InvalidUserNameException)
											};
		
		/// <summary>
		/// Returns the static array itself, not a copy. As a result, every call on any instance
		/// yields the same sequence, in the order the entries are declared above. The sequence is
		/// never null, and enumerating it only walks the array, with no lookup or filtering.
		/// Inserting, removing or reordering an entry in the initializer therefore changes directly
		/// what every consumer of this set receives.
		/// </summary>
		public IEnumerable<Type> GetTypes()=>_types;
		}
	}
