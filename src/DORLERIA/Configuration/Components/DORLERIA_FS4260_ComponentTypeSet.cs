using Common;
using DORLERIA.FileSystems;
using DORLERIA.Collections;
using DORLERIA.Security;
using DORLERIA.Publications;
using DORLERIA.Namespaces;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Replication;
using DORLERIA.Serialization;
using DORLERIA.Replication.Data;
using DORLERIA.Interfaces;
using System;
using DORLERIA.Messages;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_FS4260_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(DORLERIA4260FileSystem)
											, typeof(MountTable)
											, typeof(MountTableSerializer)
											, typeof(DORLERIAWorkspace)
											, typeof(DORLERIAWorkspaceProjector)
											, typeof(DORLERIASecurityContextExtensions)
											, typeof(PublicationCache)
											, typeof(PublishTask)
											, typeof(SearchTask)
											, typeof(ICollectionManager)
											, typeof(DORLERIATrustMonitor)
											, typeof(DORLERIACertificateResolver)
											, typeof(CollectionManagerExtensions)
											, typeof(DORLERIARepositoryManifestResolver)
											, typeof(CollectionObserver)
											, typeof(DORLERIAMessageConverter)
											, typeof(IRepositoryMonitor)
											, typeof(RepositoryMonitor)
											, typeof(IFspProvider)
											, typeof(DataSetMapper<>)
											, typeof(RepositoryPreferencesManager)
											,typeof(MountManager)
											,typeof(DORLERIAPublicationManager)
											};
		/// <summary>
		/// PublishTask, SearchTask, PublicationCache, IRepositoryMonitor and
		/// DORLERIASecurityContextExtensions also appear in other sets, so any consumer that merges
		/// sets has to tolerate duplicates.
		/// </summary>
		public DORLERIA_FS4260_ComponentTypeSet()
			{}
		}
	}
