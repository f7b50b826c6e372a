/*
 * Variable-class statement instruction whose data is four 16-bit values: schema ID, table ID,
 * index number and zero. BinaryWriter writes them little-endian, giving an 8-byte payload; the
 * casts drop anything above 16 bits.
 */
using System.IO;

using SOLDATRA.Op.Abstract;
using SOLDATRA.Interfaces;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Op.Statements
{
	[Opcode(OpcodeClass.Variable)]
	internal class DumpTable:StatementInstruction
	{
		public readonly ITableDefinition Table;
		public readonly int IndexNumber;

		public DumpTable(ITableDefinition table, int indexnumber)
		{
			Table = table;
			IndexNumber = indexnumber;
		}

		public override void Emit(IInstructionWriter writer)
		{
			base.Emit(writer);
			var source = new MemoryStream();
			var target = new BinaryWriter(source);
			target.Write((short)Table.Schema.ID);
			target.Write((short)Table.ID);
			target.Write((short)IndexNumber);
			target.Write((short)0);
			target.Flush();
			writer.WriteData(source.ToArray());
		}
	}
}
