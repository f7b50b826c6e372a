using SOLDATRA.CodeGeneration;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using System;
using System.Linq;

namespace SOLDATRA.Op.Schema
{
    /// <summary>
    /// Declares the schema-data opcode. It overrides nothing, so its encoding and balance come from
    /// the schema instruction base.
    /// </summary>
    [Opcode(OpcodeClass.Single, true)]
    class SchemaData : SchemaInstruction
    {

        public SchemaData() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Schema
