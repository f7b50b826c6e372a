/*
 * Holds eight application-level component types, such as the shell program, dashboard, posting and
 * notification types, in a static read-only array that is built once and shared by every instance.
 */
using System;
using Common;
using DORLERIA.Publications;
using DORLERIA.Notifications;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Dashboard;
using DORLERIA.Shell;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_APPLICATION_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof( DORLERIAShellProgram)
											, typeof(DORLERIAManifestBuilder)
											, typeof(RepositoryAdCollector)
											, typeof(DORLERIADashboardManager)
											, typeof(DORLERIAPostingManager)
											, typeof(RepositoryFiltering)
											, typeof(DORLERIANotificationStore)
											, typeof(DORLERIANotificationAcquirer)
											};

		/// <summary>
		/// The constructor sets no state, because the only data is the shared static type array.
		/// </summary>
		public DORLERIA_APPLICATION_ComponentTypeSet()
			{}
		}
	}
