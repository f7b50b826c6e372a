/*
 * Lists the two WebDAV host types, the server and its response formatter, in a shared static
 * array.
 */
using System;
using DORLERIA.Web.DAV;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_HOST_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(AONDAVWebServer)
											, typeof(AONDAVResponseFormatter)
											};
		/// <summary>
		/// The constructor sets no state.
		/// </summary>
		public DORLERIA_HOST_ComponentTypeSet()
			{}
		}
	}
