using System.Collections.Generic;
using System.IO;
using SOLDATRA.Op;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Turns instructions into the code the library reads.
	/// </summary>
	public interface IInstructionEncoder
	{
		byte[] Encode(IEnumerable<Instruction> ops);
		int Encode(Instruction ins, Stream s = null);
	}
}
