/*
 * Collects stream keys in a list that is created on the first add.
 */
using System.Collections.Generic;

using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class StreamKeySet
    {
		[SerializerFlags(false, typeof(DRATAVEL.Serialization.StreamKeySetSerializer))]
		public List<byte[]> StreamKeys;

		/// <summary>
		/// Appends the key and returns the same set; a null key is stored as is.
		/// </summary>
		public StreamKeySet WithStreamKey(byte[] key)
        {
			StreamKeys = StreamKeys ?? new List<byte[]>();
			StreamKeys.Add(key);
			return this;
        }
		/// <summary>
		/// A null sequence makes AddRange throw ArgumentNullException, after StreamKeys has already
		/// been created.
		/// </summary>
		public StreamKeySet WithStreamKeys(IEnumerable<byte[]> keys)
        {
			StreamKeys = StreamKeys ?? new List<byte[]>();
			StreamKeys.AddRange(keys);
			return this;
        }

		public StreamKeySet()
		{ }
	}
}
