using Common;
using System;
using DORLERIA.Replication;
using DORLERIA.Replication.Data;
using DORLERIA.Publications;
using DORLERIA.Collections;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Serialization;
using DORLERIA.Converters;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_REPLICATION_ComponentTypeSet : ITypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(DORLERIAReplicationDA)
											, typeof(DORLERIACollectionReplicator)
											, typeof(ReplicationDataSerializer)
											, typeof(ReplicationBindParameters)
											, typeof(PublishTask)
											, typeof(SearchTask)
											, typeof(DetachTask)
											, typeof(DORLERIASecurityOperations)
											, typeof(PublicationCache)
											, typeof(PublicationCacheManifestSource)
											, typeof(PublicationChangeSetBuilder)
											, typeof(ITrustMonitor)
											, typeof(DORLERIASecurityContextExtensions)
											, typeof(IGroupSecurityFactory)
											, typeof(IGroupSecurityMapper)
											, typeof(GroupSecurityMapper)
											, typeof(PublicationProtectionExtensions)
											
											, typeof(ChannelNotifyTask)
											};
		/// <summary>
		/// PublishTask, SearchTask, PublicationCache and DORLERIASecurityContextExtensions are also
		/// listed in the file-system set; a consumer that combines the two sets receives them
		/// twice.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Type> GetTypes() =>_types;
		}
	}
