/*
 * After a full load with code generation enabled, compiles a type-cache assembly that the
 * cache-analysis layer can install on a later run. GenerateTable turns every resolved tree entry
 * into trie entries keyed by full name and by simple name. GenerateCode emits a TypeCacheBase
 * subclass that reads that table from an embedded resource and registers the elected factory
 * pairs. GenerateTypeCacheAssembly compiles both into TypeCacheAssemblyName.dll beside the
 * resolver's assembly, using a temporary directory for the table. Build failures are logged rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;

using Common.CodeGeneration;

using Microsoft.CSharp;
using static Common.LogMessageExtensions;

namespace Common.Implementation.TypeResolver {
    internal abstract class TypeResolver07CodeGeneration: TypeResolver06ObjectFactory {
        protected override void OnStateChanged(ResolverState sold,ResolverState snew) {
            base.OnStateChanged(sold,snew);
            // Runs only after a scan (WasLoaded); a run served from the cache does not rebuild it.
            if(EnableCodeGeneration&&WasLoaded&&snew is Ready) {
                Log.CreateStatus().WithHeader($"R3344-03: generate type-resolver cache assembly {TypeCacheAssemblyName.Quote()} ...").Submit();
                GenerateTypeCacheAssembly();
            }
        }
        string CreateTemporaryDirectory() {
            // GetTempFileName creates an empty file with a unique name; deleting it and creating a
            // directory at that path yields a unique directory.
            var rs=Path.GetTempFileName();
            File.Delete(rs);
            Directory.CreateDirectory(rs);

            return rs;
        }
        void DeleteTemporaryDirectory(string tmppath) {
            try {
                Directory.Delete(tmppath,true);
            }
            catch(Exception ex) {
                Log.CreateWarning().WithHeader($"E3427-01: PTR temporary directory {tmppath.Quote()} was not deleted [{ex.GetType().Name}]:").WithExceptionData(ex).Submit();
            }
        }
        /// <summary>
        /// Emits a call such as TypeCacheBase.GetType("A.B", "Asm"), using the assembly's simple
        /// name.
        /// </summary>
        string GenerateGetTypeCall(Type type) => @"TypeCacheBase.GetType(" + type.FullName.CQuote() + @", " + type.Assembly.GetName().Name.CQuote() + @")";
        byte[] GenerateTable(HashSet<string> assemblies) {
            var entries=new List<KeyValuePair<string,string>>();
            var typesByName=new SortedList<string,HashSet<Type>>();
            var generator=new StringTrieGenerator();
            foreach(var entry in this.Tree.All(null)) {
                // Entries whose type cannot be loaded are left out of the table.
                var type=entry.RuntimeType; if(null==type) continue;
                // Each type yields two keys: A.B.C maps both "A.B.C" and "C" to its
                // assembly-qualified name. A simple name shared by two types therefore gives two
                // entries under one key.
                foreach(var name in GetNamesOfType(type)) {
                    entries.Add(new KeyValuePair<string,string>(name,type.AssemblyQualifiedName));
                    if(!typesByName.TryGetValue(name,out var types)) {
                        types=new HashSet<Type>();
                        typesByName.Add(name,types);
                    }
                    types.Add(type);
                    // The file path of every contributing assembly becomes a compiler reference.
                    assemblies.Add(type.Assembly.Location);
                }
            }
            generator.PopulateStates(entries);
            return generator.GenerateTable();
        }
        string GenerateCode() {
            var sb=new StringBuilder();

            sb.AppendLine(@"/* __ptrcache.cs */");
            sb.AppendLine();
            sb.AppendLine(@"using System;");
            sb.AppendLine(@"using System.Collections.Generic;");
            sb.AppendLine(@"using Common;");
            sb.AppendLine(@"using Common.CodeGeneration;");
            sb.AppendLine(@"namespace Common.Generated {");
            sb.AppendLine(@"public class __TypeCache3344 : TypeCacheBase {");
            sb.AppendLine(@"protected sealed override StringTrieTableReader ValidateTable() {");
            // The generated reader looks up the resource under TableFile, the file name the table
            // is written to before it is embedded.
            sb.AppendLine(@"using(var r = GetType().Assembly.GetResourceStream(" + TableFile.CQuote() + @")) {");
            sb.AppendLine(@"return new StringTrieTableReader(r);");
            sb.AppendLine(@"}");
            sb.AppendLine(@"}");
            sb.AppendLine(@"public sealed override void RegisterFactories() {");
            // Only elected interfaces get a registration line, mapping the interface to its chosen
            // implementation.
            foreach(var kv in FactoryInterfaces) if(kv.Value.IsElected) {
                sb.AppendLine("ObjectFactory.Register("+GenerateGetTypeCall(kv.Key)+", "+GenerateGetTypeCall(kv.Value.ElectedImplementation)+");");
            }
            sb.AppendLine(@"}");
            sb.AppendLine(@"public sealed override IEnumerable<Type> LookupSuffix(string argument) {");
            sb.AppendLine(@"return Lookup(argument);");
            sb.AppendLine(@"}");
            sb.AppendLine(@"} }");

            return sb.ToString();
        }
        void GenerateTypeCacheAssembly() {
            var provider=new CSharpCodeProvider();
            var assemblies=new HashSet<string>();
            CompilerResults results;
            CompilerParameters parameters;
            string tmppath=null;
            try {
                var table=this.GenerateTable(assemblies);
                var binpath=Path.GetDirectoryName(this.GetType().Assembly.Location);
                tmppath=this.CreateTemporaryDirectory();
                var tablepath=Path.Combine(tmppath,TableFile);
                File.WriteAllBytes(tablepath,table);
                // The references are the assembly paths gathered by GenerateTable, so the table
                // must be built before the parameters.
                parameters=new CompilerParameters(assemblies.ToArray());
                    parameters.EmbeddedResources.Add(tablepath);
                    parameters.ReferencedAssemblies.Add("netstandard.dll");
                var code=GenerateCode();
                if(Verbose) {
                    // Verbose mode keeps a copy of the generated source next to the binaries.
                    var codepath=Path.Combine(binpath,@"generated.typecache.cs");
                    File.WriteAllText(codepath,code);
                }
                parameters.OutputAssembly=Path.Combine(binpath,TypeCacheAssemblyName)+@".dll";
                results=provider.CompileAssemblyFromSource(parameters,code);
                if(0<results.Errors.Count) {
                    var m=0;
                    Log.CreateError().WithHeader("E3344-07: PTR assembly generation failed.").Submit();
                    // At most six errors are logged: m reaches 6 on the sixth error and the loop
                    // breaks.
                    foreach(var e in results.Errors) {
                        Log.Warning(@"E3344-05: PTR compilation error: {0}",e);
                        ++m; if(5<m) break;
                    }
                }
            }
            catch (Exception ex) {
                Log.CreateWarning().WithHeader("W4631-17: type-cache DLL failed to build: " + ex.Message).WithExceptionData(ex).Submit();
            }
            finally {
                // Runs on success and failure alike; deletion errors are logged, not thrown.
                DeleteTemporaryDirectory(tmppath);
            }
        }
        IEnumerable<string> GetNamesOfType(Type type) {
            yield return type.FullName;
            yield return type.Name;
        }
    }
}
