using System;
using System.Net.NetworkInformation;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using Common;
using Communication.Server.HTTP;
using DRATAVEL.Configuration;
using Serialization.OBTANOR;
using SerializationTagMap = Serialization.OBTANOR.SerializationTagMap;

namespace DRATAVEL.Serialization
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Implements SPEC: 4450-01 CUBE serializer coding and diagnostic framework.
	/// </summary>
	/// 
	public class CUBE4450Serializer : S4450SerializerBase, ICUBEBinarySerializer
	{
		/// <summary>
		/// The tag map is built once, on first use of Map, and then shared by every serializer
		/// instance.
		/// </summary>
		private static System.Lazy<SerializationTagMap> _map = new System.Lazy<SerializationTagMap>(() => new SerializationTagMap(new DRATAVEL_InterfaceTypeSet()));

		
#pragma warning disable CA1000
		public static readonly CUBE4450Serializer Instance = new CUBE4450Serializer();
#pragma warning restore

		/// <summary>
		/// Return the <see cref="SerializationTagMap"/> instance containing the element specific
		/// coding rule definitions for this package.
		/// </summary>
		/// 
		public override SerializationTagMap Map { get { return _map.Value; } }

		///
		/// <summary>
		/// This method is here solely to ensure the DORLERIA.Serialization assembly is not linker
		/// trimmed out of the picture during compilation.
		/// </summary>
		///
		public static new void Initialize()
		{
			// Reading Map forces the lazy tag map to be built.
			_ = new CUBE4450Serializer().Map;
		}

		public CUBE4450Serializer () { }
	}


	//-------------------------------------------------------------------------
	/// <summary>
	/// This class implements method serialization for member CUBEPackage.KeySet.StreamKeys.
	/// </summary>
	//------------------------------------------------------------------------- 
	public class StreamKeySetSerializer : IBinarySerializerMethod
	{
		/// <summary>
		/// Fixed stream key size in bytes (256 bits).
		/// </summary>
		///
		private const int KeyLength = 32;

		///
		/// <summary>
		/// Stream key-set serialization support method.
		/// </summary>
		///
		public static void Serialize(StreamKeySet argument, System.IO.Stream stream)
		{
			// The writer is left open so the caller's stream stays usable after the keys are
			// written.
			using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
			{
				SerializeKeys(writer, argument.StreamKeys);
			}
		}

		private static void SerializeKeys(System.IO.BinaryWriter writer, System.Collections.Generic.List<byte[]> argument)
		{
			foreach (var streamkey in argument)
			{
				// Every key must be exactly 32 bytes, because the reader splits the data into
				// fixed 32-byte blocks and has no length prefix per key.
				if (KeyLength != streamkey.Length)
				{
					throw new ArgumentException("E4296-06: invalid digest size.");
				}

				writer.Write(streamkey);
			}
		}

		/// <summary>
		/// Deserialization support for compacted stream key data. Keys are read as consecutive
		/// fixed-size blocks until the requested count is reached or the stream ends; a partial
		/// key left over at the end of the stream is an encoding error.
		/// </summary>
		///
		public static StreamKeySet Deserialize(System.IO.Stream stream, int count = int.MaxValue)
		{
			var keyset = new StreamKeySet();
			// The 4096-byte buffer holds a whole number of keys (128 of 32 bytes), plus room for a
			// partial key carried over from the last read.
			var buffer = new byte[4096];
			var offset = 0;

			keyset.StreamKeys = new System.Collections.Generic.List<byte[]>();

			while (keyset.StreamKeys.Count < count)
			{
				// Reads fill the buffer after any leftover bytes, so a key split across two reads
				// is rebuilt whole.
				var xread = stream.Read(buffer, offset, (int)System.Math.Min((long)buffer.Length - offset, ((long)count - keyset.StreamKeys.Count) * KeyLength - offset));

				if (0 == xread)
				{
					// At end of stream, leftover bytes mean a truncated key; for example, 70 bytes
					// give two keys and then fail with 6 bytes remaining.
					Check (0 == offset, "E4296-09: key-set encoding error, " + offset + " bytes remaining.");		// All balanced!
					break;
				}
				else if (0 > xread)
				{
					throw new ApplicationException("E4296-06: stream reading error.");
				}

				xread += offset;
				{
					var xcursor = 0;

					// Only whole 32-byte blocks are taken; a tail shorter than a key stays for the
					// next read.
					while (!(xcursor + KeyLength > xread))
					{
						keyset.StreamKeys.Add(buffer.Extract(xcursor, KeyLength));
						xcursor += KeyLength;
					}

					// The unconsumed tail is moved to the start of the buffer and counted in
					// offset for the next read.
					offset = xread - xcursor;
					System.Array.Copy(buffer, xcursor, buffer, 0, offset);
				}
			}

			return keyset;
		}

		private static void Check(bool condition, string message = null)
		{
			if (!condition)
			{
				throw new ApplicationException(message ?? "M4296-07: DORLERIA stream key check.");
			}
		}


		void IBinarySerializerMethod.Serialize(SerializationContext context, global::Serialization.OBTANOR.TagMap.Element e, object value)
		{
			if (value is System.Collections.Generic.List<byte[]> streamset)
			{
				// The count goes first, so the reader in the interface method knows how many keys
				// follow.
				context.Writer.WriteVarInt32(streamset.Count);
				SerializeKeys(context.Writer, streamset);
			}
			else if (null != value)
			{
				throw new ArgumentException("E4452-08: serializer argument was not accepted.");
			}
			else if (!(e.Optional))
			{
				// A null value is only allowed when the element is marked optional.
				throw new DataElementRequiredException("E4452-09: element required.");
			}
		}

		object IBinarySerializerMethod.Deserialize(SerializationContext context, global::Serialization.OBTANOR.TagMap.Element element)
		{
			// The count comes from the stream; each key is read as a fixed 32-byte block.
			var count = context.Reader.ReadVarInt32();
			var list = new System.Collections.Generic.List<byte[]>();

			while (0 < count--)
			{
				list.Add(context.Reader.ReadBytes(KeyLength));
			}

			return (list);
		}
	}
}
