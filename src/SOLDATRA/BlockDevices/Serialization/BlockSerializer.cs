/*
 * Frames header blocks to and from streams and encodes container key material. Serialize builds
 * the header in a memory buffer, so length patching never seeks the destination, then copies it
 * out and appends any payload. Deserialize buffers one alignment unit, reads the header length
 * from bytes 2-3, fetches the rest if needed, and parses the buffered copy. It leaves the source
 * just past the header. Key material is encoded as version, algorithm, seeding offset and a
 * length-prefixed key.
 */
using System;
using System.IO;
using Common;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Serialization
{
	public class BlockSerializer
	{
		public const int Alignment = 16;

		/// <summary>Write a block to a stream.</summary>
		/// <param name="destination">stream to write to.</param>
		/// <param name="block">block to write.</param>
		/// <param name="data">block payload or null.</param>
		public static void Serialize(Stream destination, BlockHeader block, byte[] data = null)
		{
			using(var tempstream = new MemoryStream())
			{
				using(var tempwriter = new BlockDataWriter(tempstream))
				{
					// CP is the destination position before any byte is written, which is where
					// the block starts.
					block.CP = destination.Position;
					tempwriter.WriteBlock(block);
					tempstream.Position = 0;
					tempstream.CopyTo(destination);
				}
			}

			if(data != null)
			{
				destination.Write(data, 0, data.Length);
			}
		}
		
		/// <summary>Read a block from a stream.</summary>
		/// <param name="source">stream to read from.</param>
		/// <returns>The block instance read.</returns>
		public static BlockHeader Deserialize(Stream source)
		{
			var startp = source.Position;
			BlockHeader result;
			
			using(var temp = new MemoryStream())
			{
				using(var tempreader = new BlockDataReader(temp))
				{
					// read alignment size of [Block.Alignment]
					// Sufficient to detect type,flags and size (3 bytes) - if valid block?!
					source.CopySection(temp, Alignment);
					
					// curlen is what actually landed in the buffer, which can be under 16 near the
					// end of the source.
					var curlen = (ushort) temp.Length;
					temp.Position = 2;
					var hlength = tempreader.ReadUInt16(); // overlapping the initial read ...
					
					// A header longer than the buffered bytes, such as 32 against 16, needs the
					// remaining 16 copied from the source.
					if(curlen < hlength)
					{
						temp.Position = temp.Length;
						source.CopySection(temp, (hlength - curlen));
					}
					else
					{
						// back_step
						source.Position -= (curlen - hlength);
					}

					temp.Position = 0;
					result = tempreader.ReadBlock();
				}
			}

			// ReadBlock recorded a position within the buffer, so CP is replaced with the real
			// source position.
			result.CP = startp;
			// Leaves the source at the payload or the next header.
			source.Position = (startp + result.HeaderLength);
			return (result);
		}

		public static byte[] SerializeKeyMaterial(Security.P4363.ProtectionKeyMaterial argument)
		{
			return (Security.P4363.Serialization.ProtectionKeySerializer.SerializeKeyMaterial(argument));
		}
		
		public static Security.P4363.ProtectionKeyMaterial DeserializeKeyMaterial(byte[] argument)
		{
			return (Security.P4363.Serialization.ProtectionKeySerializer.DeserializeKeyMaterial(argument));
		}
		
		public static byte[] SerializeContainerKey(ContainerKeyMaterial argument)
		{
			var result = default(byte[]);
			
			using(var temp = new MemoryStream())
			{
				using(var tempwriter = new BlockDataWriter(temp))
				{
					// Version and algorithm are each written as 1; with a 16-byte key the whole
					// encoding is 1 + 1 + 8 + 1 + 16 = 27 bytes.
					tempwriter.Write((byte) 1);
					tempwriter.Write((byte) 1);
					tempwriter.Write(argument.SeedingOffset);
					tempwriter.WriteBuffer(argument.FileEncryptionKey);
					result = temp.ToArray();
				}
			}

			return (result);
		}
		
		public static ContainerKeyMaterial DeserializeContainerKey(byte[] argument)
		{
			var result = new ContainerKeyMaterial();
			
			using(var temp = new MemoryStream(argument))
			{
				using(var tempreader = new BlockDataReader(temp))
				{
					// These two bytes are read to reach the seeding offset but are neither checked
					// nor copied, so Algorithm keeps its default.
					var version = tempreader.ReadByte();
					var algorithm = tempreader.ReadByte();

					result.SeedingOffset = tempreader.ReadInt64();
					result.FileEncryptionKey = tempreader.ReadBuffer();
				}
			}
			
			return (result);
		}
	}
}
