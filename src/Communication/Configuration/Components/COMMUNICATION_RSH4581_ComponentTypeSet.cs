/*
 * Holds a static read-only array listing the remote shell server type; the constructor does
 * nothing.
 */
using System;

namespace Communication.Configuration.Components {
	class COMMUNICATION_RSH4581_ComponentTypeSet {
		public COMMUNICATION_RSH4581_ComponentTypeSet () {
		}

		static readonly Type[] _types = {
			typeof (Server.RSH4581.RemoteShellServer)
		};
	}
}
