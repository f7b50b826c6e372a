/*
 * Keeps the four CUBE driver and extension types in a static read-only array that is shared by all
 * instances.
 */
using System;
using DORLERIA.Drivers.CUBE;
using DORLERIA.Repositories;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_DRATAVEL_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(CubeRepositoryDriver)
											, typeof (CubeNotificationDriver)
											, typeof(CubeLockingDriver)
											, typeof(CubeExtensions)
											};
		/// <summary>
		/// The constructor does nothing, and instances carry no state of their own.
		/// </summary>
		public DORLERIA_DRATAVEL_ComponentTypeSet()
			{}
		}
	}
