/*
 * Serves a fixed list of types through ITypeSet, copying the caller's sequence once when
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
	public class DynamicTypeSet : ITypeSet {
		#region Variables

		private readonly Type[] _types;

		#endregion

		// Public members
		public DynamicTypeSet(IEnumerable<Type> types) {
			// ToArray enumerates the source now, so later changes to that sequence are never seen.
			_types = types.ToArray();
		}

		public IEnumerable<Type> GetTypes() {
			return _types;
		}
	}
}
