/*
 * Variable-class instruction that creates a spooler over a list of field buckets, optionally
 * ordered by sort columns. Later spooler instructions keep a reference to it and read its
 * StackIndex and Address, so both must be set before those instructions emit or are listed. Emit
 * builds the whole payload in memory and passes it to the writer in a single WriteData call.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Op.Abstract;
using Common;

namespace SOLDATRA.Op.Spooler
{
	[Opcode(OpcodeClass.Variable)]
	internal class SpoolerCreate : SpoolerInstruction, ICursorAllocate
	{
		public Bucket[] Fields { get; }

		public bool IsOrdered
		{
			get { return ((Ordering != null) && Ordering.Any()); }
		}

		public SortColumn[] Ordering { get; }

		public int Slot { get; set; }

		public int StackIndex { get; set; }

		/// <summary>
		/// Fields is copied into an array once. A null ordering leaves Ordering null, and both Emit
		/// and the listing read that as unordered.
		/// </summary>
		public SpoolerCreate(IEnumerable<Bucket> fields, IEnumerable<SortColumn> ordering = null)
		{
			Fields = fields.ToArray();
			if (ordering != null)
			{
				Ordering = ordering.ToArray();
			}
		}

		/// <summary>
		/// Appends the field type signature, padded to 24 characters, then the fields as SQL, and
		/// the ordering only when it has entries.
		/// </summary>
		protected override string DecorateToString(string result)
		{
			var fieldsig = "( " + Fields.Select(f => f.BucketDataType.GetReparseableString()).ToSeparatorList() + " )";
			result += fieldsig.PadRight(24);
			result += "Fields: " + Fields.Select(e => e.ToSQL()).ToSeparatorList();
			if (Ordering != null && Ordering.Any())
			{
				result += " Ordering: ( " + Ordering.Select(e => e.FieldID + ": " + e.ToSQL()).ToSeparatorList() + " )";
			}
			return result;
		}

		public override void Emit(IInstructionWriter writer)
		{
			using (var stream = new MemoryStream())
			{
				stream.WriteVarInteger(0x0B);	// node type
				// The stack index is written negated, so StackIndex 3 goes out as -3.
				stream.WriteVarInteger(-StackIndex);	// slot index
				var layoutwriter = new RecordLayoutWriter();
				layoutwriter.Serialize(stream, Fields, false);
				// With an ordering, node 0x0C follows the record layout, then the column count and
				// one (order, field ID) pair per column. Without one, the end node 0x00 closes the
				// payload.
				if (Ordering != null)
				{
					stream.WriteVarInteger(0x0C);	// node type: spooling order
					stream.WriteVarInteger(Ordering.Length);
					foreach (var item in Ordering)
					{
						stream.WriteVarInteger((int)item.Order);
						stream.WriteVarInteger(item.FieldID);
					}
				}
				else
				{
					stream.WriteVarInteger(0x00);	// node type: end
				}
				writer.WriteData(stream.ToArray());
			}

		}
	}
}
