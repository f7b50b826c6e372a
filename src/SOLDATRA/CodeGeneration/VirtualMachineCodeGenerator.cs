/*
 * Builds a codelet by wrapping the bucket in a StatementContext, emitting the instruction of each
 * SQLParameterInfo argument in order, and then transforming the context into the result.
 */
using System.Linq;

using Common;

using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Parser;

namespace SOLDATRA.CodeGeneration
{
    // \@file VirtualMachineCodeGenerator.cs
    //
    //      Generates virtual machine code from the AST of a given 
    //      stored procedure.
    //
    //
    [ObjectFactory(typeof(IVirtualMachineCodeGenerator))]
    internal
    class VirtualMachineCodeGenerator
        : IVirtualMachineCodeGenerator
    {
        public 
        IDataEngineCodelet Generate(object bucket, params object[] parameters)
        {
            var context = new StatementContext(bucket);

            // OfType silently skips null arguments and arguments of any other type.
            foreach (var param in parameters.OfType<SQLParameterInfo>())
            {
                context.Emit(param.Instruction);
            }

            var result = context.Transform();

            return result;
        }
    }
}
