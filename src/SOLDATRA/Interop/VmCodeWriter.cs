/*
 * Encodes instructions as one 32-bit header word, followed by padded data for double-word and
 * variable instructions. Encode seeds the word from the instruction, then Emit calls back into
 * WriteFlags, WriteType, WriteIndex and WriteData. Those calls OR fields into the word and advance
 * a small state machine. The header is written once, at the first data or at the end. All progress
 * lives in fields, so one writer handles one instruction at a time.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Factory;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static SOLDATRA.Diagnostics.RuntimeChecking;

namespace SOLDATRA.Interop
{
	public class VmCodeWriter : IInstructionWriter, IInstructionEncoder
	{
		private Stream _stream;
		private State _state;
		private uint _iw0;
		private bool _header;
		private OpcodeAttribute _opcode;

		public byte[] Encode(IEnumerable<Instruction> ops)
		{
			using (var s = new MemoryStream())
			{
				foreach (var op in ops)
				{
					Encode(op, s);
				}
				return s.ToArray();
			}
		}
		public int Encode(Instruction ins, Stream s = null)
		{
			if (null == s) s = new MemoryStream();

			try
			{
				_stream = s;

				// Stores the start position so the result counts only the bytes this instruction
				// added.
				var octets = s.Position;
				_iw0 = ins.GetInstructionWordOne(out _opcode);

				SetState(State.flags);

				ins.Emit(this);

				// Moving to end writes the header if Emit wrote no data; initial then clears the
				// header flag for the next instruction.
				SetState(State.end);
				SetState(State.initial);

				return (int)(s.Position - octets);
			}
			finally
			{
				_stream = null;
			}
		}

		public void WriteFlags(byte flags)
		{
			// Flags are accepted only straight after Encode begins, and at most once.
			if (_state != State.flags) throw new InvalidOperationException();

			if (InstructionFormat.FlagsLimit <= flags) throw new InstructionArgumentException("E4238-013: argument exceeds 6 bits limit of flags field.");
			_iw0 |= ((uint)flags << InstructionFormat.FlagsOffset);

			SetState(State.index);
		}
		public void WriteIndex(int index)
		{
			// An instruction may skip WriteFlags and go straight to its index.
			if (_state == State.initial || _state == State.flags) SetState(State.index);
			else if (_state != State.index) throw new InvalidOperationException();

			if (InstructionFormat.LengthLimit <= index) throw new InstructionArgumentException($"E4404-08: argument exceeds {InstructionFormat.LengthBits} bits limit of length field.");
			_iw0 |= (uint)(index & (InstructionFormat.LengthLimit - 1));

			// The opcode class decides what follows: Double waits for a 4-byte second word,
			// Variable waits for data, and any other class ends at once, emitting the header.
			if (_opcode.Class == OpcodeClass.Double)
			{
				SetState(State.twoword);
			}
			else if (_opcode.Class == OpcodeClass.Variable)
			{
				SetState(State.variable);
			}
			else
			{
				SetState(State.end);
			}
		}

		public void WriteData(byte[] data)
		{
			// Data written without a prior index sets the length field from the data size.
			if (_state == State.initial || _state == State.flags || _state == State.index)
			{
				// Payloads of at least one part's length go out in parts instead of through the
				// length field.
				if (_opcode.Class == OpcodeClass.Variable && InstructionFormat.PartLength <= data.Length)
				{
					WriteParts(data);
					return;
				}
				SetLength(data.Length);
			}
			else if (_state == State.twoword)
			{
				if (data.Length != 4) throw new ArgumentException();
				SetState(State.data);
			}
			else if (_state != State.variable)
			{
				throw new InvalidOperationException($"E4238-10: variable length instruction required.");
			}

			// The twoword path already emitted the header on entering data, and SetLength does the
			// same; only the variable path still needs it here.
			if (!_header) EmitHeader();
			_stream.Write(data, 0, data.Length);

			/* pad out double-words to 4-byte boundaries accordingly */
			while (0 != (_stream.Position & 3)) { _stream.WriteByte(0xbb); }
		}
		public void WriteType(DataTypeIdentifier dbtypeid, bool commandata)
		{
			Check((int)dbtypeid < 32, null);

			// The type id fills the low five bits and 0x20 marks command data; for example, id 5
			// with command data gives flags 0x25.
			WriteFlags((byte)((byte)dbtypeid | (commandata ? 0x20 : 0x00)));
		}

		private enum State { initial, flags, index, data, end, twoword, variable }

		private void SetState(State newstate)
		{
			if (_state != newstate)
			{
				_state = newstate;
				switch (_state)
				{
				case State.initial:
					// Clears the header flag so the next instruction writes its own header word.
					_header = false;
					break;
				case State.data:
				case State.end:
					if (!_header) EmitHeader();
					break;
				}
			}
		}

		private void EmitHeader()
		{
			var qw0 = BitConverter.GetBytes(_iw0);
			_stream.Write(qw0, 0, qw0.Length);
			_header = true;
		}

		/// <summary>
		/// A payload the length field cannot hold goes in parts of InstructionFormat.PartLength,
		/// each after the instruction's word with the part's length and padded to 4; the last part
		/// is shorter, empty where the payload is a multiple of a part.
		/// </summary>
		private void WriteParts(byte[] data)
		{
			// With part length P and a 2P-byte payload, three parts are written with lengths P, P
			// and 0; the empty last part marks the end.
			for (int offset = 0; ; offset += InstructionFormat.PartLength)
			{
				var length = Math.Min(InstructionFormat.PartLength, data.Length - offset);
				// The part length is ORed into a copy of the word, so _iw0 carries no length
				// between parts.
				var word = BitConverter.GetBytes(_iw0 | (uint)length);
				_stream.Write(word, 0, word.Length);
				_stream.Write(data, offset, length);
				while (0 != (_stream.Position & 3)) { _stream.WriteByte(0xbb); }

				if (length < InstructionFormat.PartLength) break;
			}
			// Every part already carries its own word, so the header flag is set and moving to
			// data emits nothing more.
			_header = true;
			SetState(State.data);
		}

		private void SetLength(int length)
		{
			if (InstructionFormat.LengthLimit < length) throw new InstructionArgumentException($"E4238-11: argument exceeds {InstructionFormat.LengthBits} bits limit of length field.");
			// The length fills the low bits of the word, where the flags and opcode fields do not
			// reach.
			_iw0 |= (uint)length;
			SetState(State.data);
		}
	}
}
