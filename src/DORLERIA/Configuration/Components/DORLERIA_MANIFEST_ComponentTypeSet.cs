/*
 * Supplies the manifest component types through ITypeSet: the manifest contract, the XML document
 * and factory, the cache and two transformation types.
 */
using System;
using Common;
using DORLERIA.Publications;
using DORLERIA.Manifest;
using DORLERIA.Publications.Transformations;
using System.Collections.Generic;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_MANIFEST_ComponentTypeSet : ITypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(IPublicationManifest)
											, typeof(XmlManifestDocument)
											, typeof(XmlManifestFactory)
											, typeof(DORLERIAManifestCache)
											, typeof(CopyContent)
											, typeof(TextReplacements)
											};
		/// <summary>
		/// Returns the shared static array. IPublicationManifest is also listed in the core set, so
		/// a merged list contains it twice.
		/// </summary>
		public IEnumerable<Type>GetTypes()=>_types;
		}
	}
