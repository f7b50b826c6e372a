/*
 * Declares the schema-modified opcode. It overrides nothing, so the schema instruction base
 * defines its encoding and stack balance.
 */
using SOLDATRA.CodeGeneration;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using SOLDATRA.JIT;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Abstract;
using System;
using System.Linq;

namespace SOLDATRA.Op.Schema
{
    [Opcode(OpcodeClass.Single, true)]
    class SchemaModified : SchemaInstruction
    {

        public SchemaModified() : base()
        {
        }
    }
} // eof SOLDATRA.Op.Schema
