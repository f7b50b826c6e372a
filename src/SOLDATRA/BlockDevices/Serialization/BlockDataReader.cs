/*
 * Reads header blocks in the layout BlockDataWriter produces: a type byte, a flag byte and a
 * 16-bit header length, followed by a type-specific body. The true passed to BinaryReader leaves
 * the underlying stream open when the reader is disposed.
 */
using System;
using System.IO;
using System.Text;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Serialization
{
	internal partial class BlockDataReader :
		BinaryReader
	{
		public BlockDataReader(Stream input)
			:
			base(input, Encoding.UTF8, true)
		{
		}
		
		/// <summary>
		/// An unknown type throws and reports its position. After the body is read, the stream
		/// jumps to the start plus the stored header length, which skips the zero padding however
		/// much the body consumed. The returned block records that start and that length.
		/// </summary>
		public BlockHeader ReadBlock()
		{
			var curpos = 0L;
			var result = default(BlockHeader);
			BlockType btype;
			byte flags;
			ushort hlen;

			curpos = this.BaseStream.Position;
			btype = (BlockType) this.ReadByte();
			flags = this.ReadByte();
			hlen = this.ReadUInt16();
			switch(btype)
			{
				case BlockType.StartingBlock:
					result = this.ReadStartingBlock();
					break;
				case BlockType.ProtectionKey:
					result = this.ReadProtectionKey();
					break;
				case BlockType.ProtectionVerifier:
					result = this.ReadProtectionVerify();
					break;
				case BlockType.FileHeader:
					result = this.ReadFileHeader(flags);
					break;
				case BlockType.FileData:
					result = this.ReadFileData(flags);
					break;
					
				default:
					throw new NotSupportedException($"E4193-08: block type {btype} was not supported at position {curpos} in [{BaseStream}].");
			}

			BaseStream.Position = curpos + hlen;
			result.CP = curpos;
			result.HeaderLength = hlen;
			return (result);
		}

		/// <summary>
		/// Inverse of WriteBuffer: a 7-bit encoded count, then that many bytes.
		/// </summary>
		public byte[] ReadBuffer()
		{
			var length = this.Read7BitEncodedInt();

			return (this.ReadBytes(length));
		}
		
		private ProtectionKeyHeader ReadProtectionKey()
		{
			var result = new ProtectionKeyHeader();

			result.MethodIdentifier = this.ReadString();
			result.KeyIdentifier = this.ReadString();
			result.EncodedCryptogram = this.ReadBuffer();
			return (result);
		}
		
		private ProtectionVerificationHeader ReadProtectionVerify()
		{
			var result = new ProtectionVerificationHeader();

			result.Data = this.ReadBuffer();
			return (result);
		}
		
		private BlockHeader ReadFileHeader(byte flags)
		{
			var result = new FileHeader();

			result.FileIndex = this.ReadInt32();
			result.FileName = this.ReadString();
			// The device kind comes from the flag byte, not the body.
			result.Characteristic = (DeviceKind) flags;
			return (result);
		}
		
		/// <summary>
		/// The field order must match WriteFileData: index, LBA, length, on-disk length, timestamp
		/// (4+8+4+4+8 = 28 bytes).
		/// </summary>
		private BlockHeader ReadFileData(byte flags)
		{
			var result = new DataBlock();
			
			result.FileIndex = this.ReadInt32();
			result.LBA = this.ReadInt64();
			result.Length = this.ReadInt32();
			result.OnDiskLength = this.ReadInt32();
			result.TS = this.ReadInt64();
			return (result);
		}
	}
}
