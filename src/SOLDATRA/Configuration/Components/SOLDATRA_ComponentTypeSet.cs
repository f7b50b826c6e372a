/*
 * Keeps a private static array of eight Type references, taken from the engine, client, code
 * generation, block device and exception namespaces, and built once when the class is first
 * initialized.
 */
using Common;
using SOLDATRA.Engine;
using SOLDATRA.Exceptions;
using SOLDATRA.Client;
using SOLDATRA.CodeGeneration;
using SOLDATRA.BlockDevices;
using System;
using System.Configuration;

namespace SOLDATRA.Configuration.Components
{
    class SOLDATRA_ComponentTypeSet
    {
        /// <summary>
        /// Readonly fixes only the array reference; its elements could still be replaced.
        /// </summary>
        static readonly Type[] _types =
        {
            typeof(VdbConnection),
            typeof(VdbSchemaHost),
            typeof(DataResultTextPrinter),
            typeof(InProcessDataEngineAdapter),
            typeof(CodeGenerationException),
            typeof(VirtualMachineCodeGenerator),
            typeof(BlockDeviceManager),
            typeof(VdbLibraryInstaller)
        };
    }
}
