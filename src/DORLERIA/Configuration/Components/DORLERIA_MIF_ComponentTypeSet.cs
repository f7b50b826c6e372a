/*
 * Lists the single management type in a shared static array.
 */
using DORLERIA.Management;
using System;

namespace DORLERIA.Configuration.Components
	{internal class DORLERIA_MIF_ComponentTypeSet
		{private static readonly Type[]	_types = new Type[]
											{typeof(AONMIF4317)
											};
		/// <summary>
		/// The constructor sets no state.
		/// </summary>
		public DORLERIA_MIF_ComponentTypeSet()
			{}
		}
	}
