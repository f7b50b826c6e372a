using Common;

namespace SOLDATRA.Op
{
	/// <summary>
	/// Layout of a 32-bit word: class in bits 30-31, opcode in bits 20-29, flags in bits 14-19, and
	/// length in the low 14 bits. This gives limits of 1024 opcodes, 64 flag values and a length of
	/// 16384.
	/// </summary>
	internal class InstructionFormat
	{
		public const int ClassBits = 2;
		public const int OpcodeBits = 10;
		public const int FlagsBits = 6;

		public static int ClassOffset
		{
			get { return 32 - ClassBits; }
		}

		public static int OpcodeOffset
		{
			get { return 32 - ClassBits - OpcodeBits; }
		}

		public static int OpcodeLimit
		{
			get { return (1 << OpcodeBits); }
		}

		public static int FlagsOffset
		{
			get { return 32 - ClassBits - OpcodeBits - FlagsBits; }
		}

		public static int LengthBits
		{
			get { return FlagsOffset; }
		}

		public static int LengthLimit
		{
			get { return (1 << LengthBits); }
		}

		public static int FlagsLimit
		{
			get { return (1 << FlagsBits); }
		}

		/// <summary>
		/// The longest part of a Variable-class payload: a longer one goes as consecutive parts,
		/// each with the instruction's word but for its length. A part of this length is followed
		/// by the next; the shorter (or empty) last part ends the payload, which the reader joins.
		/// </summary>
		public static int PartLength
		{
			get { return LengthLimit - 1; }
		}
	}
}
