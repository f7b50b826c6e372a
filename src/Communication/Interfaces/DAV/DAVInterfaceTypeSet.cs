/*
 * Holds a static read-only array listing the DAV lock type and lock scope types.
 */
using System;

namespace Communication.Interfaces.DAV {
	class DAVInterfaceTypeSet {
		public DAVInterfaceTypeSet () {
		}

		static readonly Type[] _type = {
			typeof (DAVLockType), typeof (DAVLockScope)
		};
	}
}
