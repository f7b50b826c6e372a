/*
 * Base for keys that subclasses supply as text and bytes. Bits is built lazily, once, from Bytes.
 */
namespace BRIVOTEC.Consensus.Data
{
	using System;

	using Common;


	public abstract class ConsensusKey
	{
		private readonly Lazy<int[]> _bits;

		public abstract string SKey
		{
			get;
		}

		public abstract byte[] Bytes
		{
			get;
		}

		public int[] Bits
		{
			get { return _bits.Value; }
		}



		protected ConsensusKey()
		{
			_bits = new Lazy<int[]>(GetBits);
		}

		public override string ToString()
		{
			return SKey;
		}

		public string To7String()
		{
			return DigestFormatter.To7String(Bytes);
		}

		private int[] GetBits()
		{
			int[] bits;
			byte[] bytes = Bytes;

			bits = new int[8 * bytes.Length];

			for (int i = 0; i < bytes.Length; i++)
			{
				int val = bytes[i];

				for (int k = 0; k < 8; k++)
				{
					// Bit k of byte i lands at index 8i+k, as 1 when set and -1 when clear, so
					// byte 0x05 yields 1,-1,1,-1,-1,-1,-1,-1.
					bits[8 * i + k] = (val & (1 << k)) != 0 ? 1 : -1;
				}
			}

			return bits;
		}
	}
}
