/*
 * Supplies four database component types, a schema, a writer, a reader and a namespace type,
 * through ITypeSet from a shared static array.
 */
using Common;
using DORLERIA.Database;
using DORLERIA.Namespaces;
using System;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_DATABASE_ComponentTypeSet : ITypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(DORLERIADatabaseSchema)
											, typeof(DORLERIADatabaseWriter)
											, typeof(DORLERIADatabaseReader)
											, typeof(DB4183Namespace)
											};
		/// <summary>
		/// Hands back the shared array itself, in its declared order.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Type> GetTypes() =>_types;
		}
	}
