/*
 * Writes header blocks as a type byte, a flag byte and a 16-bit length, followed by a
 * type-specific body and zero padding up to BlockSerializer.Alignment. The length is unknown until
 * the body is written, so a zero placeholder goes first and is patched afterwards; this requires a
 * seekable stream.
 */
using System;
using System.IO;
using System.Text;
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.BlockDevices.Serialization
{
	internal class BlockDataWriter :
		BinaryWriter
	{
		public int Padding
		{
			get;
		}

		public BlockDataWriter(Stream output)
			:
			base(output, Encoding.UTF8, true)
		{
		}
		
		/// <summary>
		/// Only key, verifier, file and data headers have a body case here; any other block type,
		/// StartingBlock included, throws.
		/// </summary>
		public void WriteBlock(BlockHeader block)
		{
			var hlength = 0L;
			var curpos = 0L;
			var padlen = 0L;

			block = block ?? throw new ArgumentNullException(nameof(block));
			RuntimeChecking.Check((BlockType.None != block.Type));

			curpos = this.BaseStream.Position;
			Write((byte) block.Type);
			Write((byte) block.Flags);
			Write((ushort) 0);

			switch(block)
			{
				case ProtectionKeyHeader keyheader:
					this.WriteKeyHeader(keyheader);
					break;
					
				case ProtectionVerificationHeader verify:
					this.WriteBuffer(verify.Data);
					break;
					
				case FileHeader fileheader:
					this.WriteFileHeader(fileheader);
					break;
					
				case DataBlock data:
					this.WriteFileData(data);
					break;
					
				default:
					throw new NotSupportedException();
			}

			hlength = this.BaseStream.Position - curpos;
			// Keeps the padded length well inside the 16-bit length field: under 4096 bytes.
			RuntimeChecking.Check(hlength < BlockSerializer.Alignment * 256);
			RuntimeChecking.Check(0 < hlength);
			
			// determine alignment, and add padding to header - if any.
			padlen = ((hlength + (BlockSerializer.Alignment - 1)) & ~(long) (BlockSerializer.Alignment - 1));
			// Rounds up to the next multiple of 16 and zero-fills the gap. For example, a file
			// header with a 3-byte name is 4 + 4 + 4 = 12 bytes and gets 4 bytes of padding.
			BlockDeviceFOP.ZeroSection(this.BaseStream, (padlen - hlength));
			hlength = padlen;
			block.HeaderLength = (ushort) hlength;
			
			// update length
			this.BaseStream.Position = curpos + 2;
			// Patches the placeholder written at offset 2 from the block start.
			Write((ushort) hlength);
			
			// position at next location, payload or header
			this.BaseStream.Position = (curpos + hlength);
		}
		
		public void WriteBuffer(byte[] argument)
		{
			this.Write7BitEncodedInt(argument.Length);
			this.Write(argument, 0, argument.Length);
		}

		private void WriteKeyHeader(ProtectionKeyHeader keyheader)
		{
			this.Write(keyheader.MethodIdentifier);
			// A null key identifier is written as an empty string.
			this.Write(keyheader.KeyIdentifier ?? "");
			this.WriteBuffer(keyheader.EncodedCryptogram);
		}

		private void WriteFileHeader(FileHeader fileheader)
		{
			this.Write(fileheader.FileIndex);
			this.Write(fileheader.FileName);
		}

		private void WriteFileData(DataBlock data)
		{
			this.Write(data.FileIndex);
			this.Write(data.LBA);
			this.Write(data.Length);
			this.Write(data.OnDiskLength);
			this.Write(data.TS);
		}
	}
}
