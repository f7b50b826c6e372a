using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORLERIA.Streams
{
	/// <summary>
	/// One content held in several repositories: an entry per repository copy, of which the owner's
	/// best-scored one (<see cref="IDirectedStreamOwner.GetRepositoryScore"/>, the earliest on a tie)
	/// is <see cref="Current"/> and serves reads. Wrapping directed content of another owner takes
	/// over its entries.
	/// </summary>
	public class DirectedStreamContent : IDirectedStreamContent
	{
		private readonly object _sync = new object();
		private readonly List<IStreamContent> _items = new List<IStreamContent>();
		private object _selected;

		public DirectedStreamContent(IDirectedStreamOwner owner, IStreamContent content)
		{
			Owner = owner ?? throw new ArgumentNullException(nameof(owner));
			if (content == null) throw new ArgumentNullException(nameof(content));
			if (content is IDirectedStreamContent directed)
			{
				_items.AddRange(directed.Items);
				_selected = directed.SelectedRepository;
			}
			else
			{
				_items.Add(content);
			}
		}

		public IDirectedStreamOwner Owner { get; }

		public bool IsOwner(IDirectedStreamOwner owner) => ReferenceEquals(Owner, owner);

		public IStreamContent Current
		{
			get
			{
				lock (_sync)
				{
					return _items.OrderByDescending(i => Owner.GetRepositoryScore(i.SelectedRepository)).First();
				}
			}
		}

		public IEnumerable<IStreamContent> Items
		{
			get
			{
				lock (_sync)
				{
					return _items.ToArray();
				}
			}
		}

		public IPendingWrite PendingWrite { get; set; }

		/// <summary>Adds the copy held by a repository; an earlier copy of the same repository is replaced.</summary>
		public void RegisterStaticContent(IStreamContent sc)
		{
			if (sc == null) throw new ArgumentNullException(nameof(sc));
			lock (_sync)
			{
				_items.RemoveAll(i => i.SelectedRepository != null && Equals(i.SelectedRepository, sc.SelectedRepository));
				_items.Add(sc);
			}
		}

		public bool HasRepository(object r) => TryGetRepositoryContent(r, out IStreamContent _);

		public bool TryGetRepositoryContent(object r, out IStreamContent sc)
		{
			lock (_sync)
			{
				sc = _items.FirstOrDefault(i => Equals(i.SelectedRepository, r));
			}
			return sc != null;
		}

		public IEnumerable<IStreamContent> GetUndirectedContents() => Items;

		/// <summary>Pins the current entry for the owner and returns it.</summary>
		public IStreamContent PinCurrent(object owner)
		{
			var current = Current;
			current.Pin(owner);
			return current;
		}

		#region IStreamContent (of the current entry)
		public long? FileSize => Current.FileSize;
		public byte[] OriginalDigest => Current.OriginalDigest;
		public string Source => Current.Source;
		public bool IsAggregated => Current.IsAggregated;
		public bool IsDynamic => Current.IsDynamic;
		public object SelectedRepository => _selected ?? Current.SelectedRepository;
		public void SetSelectedRepository(object argument) => _selected = argument;
		public byte[] CalculateDigest() => Current.CalculateDigest();
		public Stream GetContent() => Current.GetContent();
		public bool Pin(object requestor) => Current.Pin(requestor);

		public bool UnPin(object requestor)
		{
			var result = false;
			foreach (var item in Items)
			{
				result |= item.UnPin(requestor);
			}
			return result;
		}
		#endregion

		public override string ToString() => GetType().Name + "(" + _items.Count + ")";
	}
}
