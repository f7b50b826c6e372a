/*
 * Declares the schema-read opcode. It overrides nothing, so the schema instruction base defines
 * its encoding and stack balance.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using SOLDATRA.PhysicalSchema;
using System;
using System.Linq;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Single)]
    class SchemaRead : SchemaInstruction
    {
        public SchemaRead() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Schema
