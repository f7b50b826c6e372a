/*
 * Opcodes that build and output result records. RecordSetHeader serializes the field list into a
 * layout once, at construction. RecordOutput takes its balance from a header, popping one value
 * per field. OutputSetField pops a single value. The remaining record and set markers add nothing
 * to the Instruction base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Op.Record
{
    /// <summary>
    /// Common abstract base for the record opcodes, with no members of its own.
    /// </summary>
    abstract class RecordInstruction : Instruction
    {
        protected RecordInstruction() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RecordBegin : RecordInstruction
    {
        public RecordBegin() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single)]
    class RecordEnd : RecordInstruction
    {
        public RecordEnd() : base()
        {
        }
    }

#pragma warning restore RCS1170

    [Opcode(OpcodeClass.Single)]
    class RecordOutput : RecordInstruction
    {
        public override int Balance { get; }

        public RecordOutput(RecordSetHeader header)
        {
            // Pops one value per header field, so a three-field header gives -3. The header must
            // be built before this instruction.
            Balance = -header.Fields.Length;
        }
    }

    [Opcode(OpcodeClass.Single)]
    class OutputSetField : RecordInstruction
    {
        /// <summary>
        /// Consumes exactly one stack value.
        /// </summary>
        public override int Balance => -1;

        public OutputSetField() :  base()
        {
        }
    }

    [Opcode(OpcodeClass.Variable)]
    class RecordSelect : RecordInstruction
    {
        public RecordSelect() : base()
        {
        }        
    }

    [Opcode(OpcodeClass.Single)]
    class RecordSetComplete : RecordInstruction
    {
        public RecordSetComplete() : base()
        {
        }
    }

    /// <summary>
    /// The only record opcode here registered with the Double class.
    /// </summary>
    [Opcode(OpcodeClass.Double, true)]
    class RecordSetTrailer : RecordInstruction
    {
        public RecordSetTrailer() : base()
        {
        }
    }

#pragma warning restore RCS1132

    [Opcode(OpcodeClass.Variable)]
    class RecordSetHeader : RecordInstruction
    {
        public Bucket[] Fields { get; }
        public byte[] Layout { get; }
        public Boolean IncludeNames { get; }
        public Boolean IsInternal { get; }

        /// <summary>
        /// includenames defaults to false, which makes the header internal.
        /// </summary>
        public RecordSetHeader(IEnumerable<Bucket> values, Boolean includenames=false) : base()
        {
            this.IncludeNames = includenames;
            // IsInternal is always the opposite of IncludeNames: named headers are external and
            // unnamed ones internal.
            this.IsInternal = !includenames;

            // Null fields are rejected before the layout is serialized. values is enumerated again
            // by ToArray below.
            if (values.Any(e => e == null))
            {
                throw new ArgumentException("E2467-33: SQL incomplete values collection.");
            }

            this.Fields = values.ToArray();
            // The layout is computed once from the field array and the names flag, then emitted
            // unchanged.
            this.Layout = new RecordLayoutWriter().Serialize(Fields, IncludeNames);
        }

        /// <summary>
        /// Names appear only when requested and the field implements INamedValue. Every field shows
        /// its reparseable type.
        /// </summary>
        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) +
                "( " +
                this.Fields
                    .Select(f => 
                        (IncludeNames && f is INamedValue ? ((INamedValue)f).Name + " " : "") + f.BucketDataType.GetReparseableString()
                    )
                    .ToSeparatorList()+
                " )"+
                (IsInternal ? " Internal" : "");
        }

        public override void Emit(IInstructionWriter writer)
        {
            byte flags = 0;

            // Bit 0 of the flags byte marks an internal header, and no other bits are set.
            flags |= IsInternal ? (byte)1 : (byte)0;

            writer.WriteFlags(flags);
            writer.WriteData(this.Layout);
        }
    }
} // eof SOLDATRA.Op.Record
