/*
 * Holds a static read-only array listing the DAV property request, handler and object types.
 */
using System;
using Communication.Server.DAV;

namespace Communication.Configuration.Components {
	class SERVER_DAV_ComponentTypeSet {
		public SERVER_DAV_ComponentTypeSet () {
		}

		static readonly Type[] _types = {
			typeof (DAVPropRequest),
			typeof (DAVHandler4330),
			typeof (DAVObject)
		};
	}
}
