/*
 * Holds attachment parameters without duplicates, in first-insertion order. The set decides
 * whether an item is new, and only new items join the list that enumeration walks, so both must
 * always change together.
 */
namespace BRIVOTEC.Consensus.Data
{
	using System.Collections;
	using System.Collections.Generic;

	using DRATAVEL.Data;

	internal class AttachmentCollection : IEnumerable<AttachParameters>
	{
		private readonly HashSet<AttachParameters> _set = new HashSet<AttachParameters>();
		private readonly List<AttachParameters> _list = new List<AttachParameters>();

		public AttachmentCollection()
		{
		}

		public AttachmentCollection(IEnumerable<AttachParameters> radicals)
		{
			AddRange(radicals);
		}

		public void Add(AttachParameters radical)
		{
			// If an equal item is already present, Add returns false, so the item keeps its first
			// position.
			if (_set.Add(radical))
			{
				_list.Add(radical);
			}
		}

		public void AddRange(IEnumerable<AttachParameters> radicals)
		{
			// A null sequence adds nothing.
			foreach (AttachParameters radical in radicals ?? new AttachParameters[0])
			{
				Add(radical);
			}
		}

		public void Clear()
		{
			_list.Clear();
			_set.Clear();
		}

		public int Count
		{
			get { return _set.Count; }
		}

		public IEnumerator<AttachParameters> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
	}
}
