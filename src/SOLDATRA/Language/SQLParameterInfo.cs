/*
 * Pairs a parameter name with the instruction that loads it; SetParameters accepts only
 * LoadInstruction ones.
 */
using SOLDATRA.Interfaces;
using SOLDATRA.Op;

namespace SOLDATRA.Language
{
	public class SQLParameterInfo : IParameterInfo
	{
		public string Name { get;  }
		public Instruction Instruction { get; }

		internal SQLParameterInfo(string name,Instruction instruction)
		{
			Name = name;
			Instruction = instruction;
		}
	}
}
