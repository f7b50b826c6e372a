/*
 * Holds eleven stream and repository I/O types, covering the repository manager, reader and
 * writer, locator helpers, stream classes and upload tasks, in a static read-only array that is
 * shared by every instance.
 */
using System;
using DORLERIA.Streams.IO;
using DORLERIA.Repositories;
using DORLERIA.Streams;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_STREAMS_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(RepositoryManager)
											, typeof(RepositoryReader)
											, typeof(RepositoryWriter)
											, typeof(LocatorFormatter)
											, typeof(LocatorEnumerator)
											, typeof(SectionStream)
											, typeof(DORLERIAStream)
											, typeof(DORLERIAStreamFactory)
											, typeof(RepositoryLocatorUploadTask)
											, typeof(RepositoryStreamUploadTask)
											, typeof(StreamLocatorExtensions)
											};
		/// <summary>
		/// The constructor is empty and sets no per-instance state.
		/// </summary>
		public DORLERIA_STREAMS_ComponentTypeSet()
			{}
		}
	}
