/*
 * Pushes one procedure parameter, giving a balance of +1. It emits an optional flag and the
 * parameter's index, and ToString shows both.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Procedures
{
    [Opcode(OpcodeClass.Single, false)]
    class ParameterLoad : ProcedureInstruction
    {
        public override int Balance => 1;

        public IParameter Parameter { get; }
        public bool Optional { get; set; }

        public ParameterLoad(IParameter p) : base()
        {
            this.Parameter = p;
        }

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + "["+ this.Parameter.ParameterIndex.ToString() +  "] " +
                this.Parameter?.ToString() + (this.Optional ? " OPTIONAL" : "");
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The flags byte is 1 for an optional parameter and 0 otherwise, and is followed by
            // the parameter index.
            writer.WriteFlags((byte)(this.Optional ? 1 : 0));
            writer.WriteIndex(this.Parameter.ParameterIndex);
        }
    }
} // eof SOLDATRA.Op.Procedures
