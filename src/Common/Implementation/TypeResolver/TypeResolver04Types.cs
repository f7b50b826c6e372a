/*
 * Builds and searches a tree of known types keyed by their dotted name segments in reverse order,
 * so each key path starts with the simple name. Types enter the tree either by scanning loaded
 * assemblies in ProcessAssembly or from an XML preload file. GeneratePreloadScript writes that
 * file and TryPreloadScript reads it back; the entries it creates look up their Type only on first
 * use. Every insertion counts toward NumberOfTypes and calls OnTypeInserted so derived layers can
 * react. Lookups and all-types requests try the installed type cache first and fall back to this
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;

namespace Common.Implementation.TypeResolver {
    internal abstract class TypeResolver04Types : TypeResolver03CacheAnalysis {
        /// <summary>
        /// Keys run from the simple name outward; for example, A.B.C is stored under [C, B, A].
        /// </summary>
        readonly protected Tree<TypeEntry> Tree=new Tree<TypeEntry>();
        protected override int NumberOfTypes => _numberoftypes; int _numberoftypes;
        readonly Lazy<string> _preloadpath;
        int _preloaderrors;
        bool _preloadattempted;

        protected override string PreloadFilePath => this._preloadpath.Value;
        /// <summary>
        /// True only after TryPreloadScript has run and no listed type failed to preload. A missing
        /// file still counts as attempted with zero errors.
        /// </summary>
        protected override bool PreloadWasSuccessful => this._preloadattempted && ( 0 == this._preloaderrors );

        public TypeResolver04Types() {
            this._preloadpath=new Lazy<string>(this.DeterminePreloadFilePath);
            AddHandler<AllTypesEvent>(this.ProcessAllTypes);
        }
        private string DeterminePreloadFilePath() {
            // Uses the assembly of the concrete resolver type, so the preload file sits beside
            // that assembly.
            var assemblypath=this.GetType().Assembly.Location;
            assemblypath=Path.GetDirectoryName(assemblypath);

            return Path.Combine(assemblypath,TypeCacheFileName);
        }
        private void ProcessAllTypes(AllTypesEvent e) {
            if(!TryReadAll(e)) {
                // Reading RuntimeType forces deferred entries to look up their types; entries
                // whose type cannot be found yield null and are dropped.
                var ts=(from n in Tree.AllNodes()
                        let te=n.Value
                        where null!=te
                        select te.RuntimeType
                        ).OfType<Type>();
                e.Result=(from t in ts where null!=t select t).ToArray();
            }

            // Completed without an error on both the cache path and the tree path.
            e.Complete(null);
        }
        protected sealed override void ProcessAssembly(Assembly a) {
            var an=a.GetName();
            var fn=an.FullName;
            // Dynamic assemblies and assemblies rejected by ResolverAssemblyFilter add nothing.
            if(a.IsDynamic) {
            } else if(!ResolverAssemblyFilter(a)) {
            } else {
                try {
                    // If GetTypes throws, no type from the assembly is inserted. A failure partway
                    // through the loop keeps the types already inserted. Both exceptions are
                    // swallowed.
                    foreach(var t in a.GetTypes().Where(IsSearchableType)) {
                        InsertType(t);
                    }
                }
                catch(ReflectionTypeLoadException) { /* intentionally empty */ }
                catch(Exception) {
                    if(ShowAssemblyLoadingErrors) {
                    }
                }
            }
        }
        protected override bool TrySearchTree(TryResolveEvent e) {
            var sf=e.Suffix??throw new ArgumentNullException();
            var st=(null!=e.Types? new HashSet<Type>(e.Types) : null);
            var fa=sf.Split(new[]{','},2,StringSplitOptions.RemoveEmptyEntries);
            var fn=fa.FirstOrDefault()??throw new ArgumentException("E2332-08: type-resolver suffix missing.");
            // Example: suffix "A.B.C, Asm" gives fn "A.B.C" and the reversed path [C, B, A], the
            // same order InsertType uses.
            var fx=fn.Split('.').Reverse().ToList();
            Type x=null;
            foreach(var leaf in Tree.AllResults(fx)) {
                var te=leaf.Value;
                if(null!=te) {
                    var ty=te.RuntimeType;
                    // A second accepted entry makes the suffix ambiguous and throws.
                    if(null==st||st.Contains(ty)) { if(null==x) x=ty;
                        else throw new InvalidOperationException($"E2270-10: type resolver found multiple matches for suffix {fn.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
                    }
                }
            }
            // Fallback for filtered lookups: takes the first candidate whose simple name equals
            // the first path element, whatever its namespace.
            if(null==x&&null!=st) {
                var simpleName=fx[0];
                x=(from t in st where t.Name==simpleName select t).FirstOrDefault();
            }
            e.Result=x;

            return null!=x;
        }
        protected override void TryPreloadScript() {
            try {
                var lc=0;
                // Expected shape: a type-resolver-map root whose type elements carry IsInterface,
                // IsAbstract and IsClass as 0/1 attributes and the assembly-qualified name as
                // text.
                using(var reader=XmlReader.Create(this.PreloadFilePath)) {
                    reader.MoveToContent();
                    reader.ReadStartElement("type-resolver-map");
                    reader.MoveToContent();
                    while(!reader.EOF) {
                        if(reader.NodeType==XmlNodeType.Element) {
                            switch(reader.LocalName) {
                                case "type":
                                    // The attributes must be read before
                                    // ReadElementContentAsString, which moves the reader past the
                                    // element; that is why this case needs no extra Read.
                                    var fd=new DeferredTypeInfo {
                                        IsInterface=this.ReadBooleanAttribute(reader,"IsInterface"),
                                        IsAbstract=this.ReadBooleanAttribute(reader,"IsAbstract"),
                                        IsClass=this.ReadBooleanAttribute(reader,"IsClass"),
                                        AssemblyQualifiedName=reader.ReadElementContentAsString()
                                    };
                                    if(this.TryPreloadType(fd)) ++lc;
                                    break;
                                default:
                                    // Other elements and non-element nodes are stepped over one
                                    // node at a time.
                                    reader.Read();
                                    break;
                            }
                        } else {
                            reader.Read();
                        }
                    }
                }
                if(Verbose) {
                    Log.Debug("M2397-09: PTR preload found {0} types.",lc);
                }
            }
            catch(FileNotFoundException) {
                Log.Forward("W2409-01: PTR type-cache file was not present." );
            }
            catch(Exception ex) {
                Log.Warning("W2397-06: PTR preload failed:" + "\n" + "{0}",ex.ToSummaryString());
            }
            // Set on every path, including a missing file or a parse failure.
            _preloadattempted=true;
        }
        protected override void GeneratePreloadScript() {
            try {
                // FileMode.Create overwrites any earlier preload file.
                using(var stream=File.Open(this.PreloadFilePath,FileMode.Create))
                using(var writer=XmlWriter.Create(stream,new XmlWriterSettings { Indent=true })) {
                    writer.WriteStartElement(@"type-resolver-map");
                    foreach(var te in this.Tree.AllResults(null)) {
                        // Tree nodes without a value are skipped.
                        var ti=te.Value; if(null==ti) continue;
                        writer.WriteStartElement(@"type");
                        this.WriteBooleanAttribute(writer,"IsInterface",ti.IsInterface);
                        this.WriteBooleanAttribute(writer,"IsAbstract",ti.IsAbstract);
                        this.WriteBooleanAttribute(writer,"IsClass",ti.IsClass);
                        writer.WriteString(ti.AssemblyQualifiedName);
                        writer.WriteEndElement();
                    }
                }
                Log.Debug("M2397-05: PTR preload file {0} was generated.",this.PreloadFilePath.Quote());
            }
            catch(Exception ex) {
                Warning("W2514-07: PTR preload file generation error:" + "\n" + ex.ToSummaryString());
            }
        }
        private bool ReadBooleanAttribute(XmlReader reader,string name) {
            // A missing or non-numeric attribute parses as 0 and reads as false; any nonzero
            // integer reads as true.
            int.TryParse(reader.GetAttribute(name),out var rs);
            return 0!= rs;
        }
        private void WriteBooleanAttribute(XmlWriter writer,string name,bool value) {
            writer.WriteAttributeString(name,1==(value ? 1 : 0) ? "1" : "0");
        }
        private bool TryPreloadType(DeferredTypeInfo info) {
            var rs=false;
            string[] parts;
            Assembly assembly;
            try {
                // The name is split on commas and semicolons. For example, "A.B.C, Asm,
                // Culture=neutral" gives parts[0] "A.B.C" and parts[1] "Asm", so the assembly is
                // loaded by its simple name. A name without an assembly part throws here and
                // counts as a preload error.
                parts=(from e0 in info.AssemblyQualifiedName.Split(new char[]{',',';'},StringSplitOptions.RemoveEmptyEntries) select e0.Trim()).ToArray();
                assembly=Assembly.Load(parts[1]);
                // Looking up the type inside the assembly is deferred until RuntimeType is read.
                InsertType(new DeferredTypeEntry(parts[0],assembly,info));
                this.ReportAssemblyPreloaded(assembly);
                rs=true;
            }
            catch(Exception ex) {
                Warning($"M2397-07: PTR failed to preload {info.AssemblyQualifiedName.Quote()}:\n" + ex.ToSummaryString());
                ++this._preloaderrors;
            }
            return rs;
        }
        /// <summary>
        /// Accepts top-level classes, interfaces and enums outside System.* namespaces whose simple
        /// name passes identifier validation.
        /// </summary>
        private bool IsSearchableType(Type t) => ( t.IsClass || t.IsInterface || t.IsEnum ) && (null==t.DeclaringType && !t.FullName.StartsWith("System.")) && NameValidation.ValidateIdentifier(t.Name);
        private void InsertType(Type type) {
            // The type's assembly is reported as analyzed once for every inserted type.
            this.ReportAssemblyAnalyzed(type.Assembly);
            InsertType(new StaticTypeEntry(type));
        }
        private void InsertType(TypeEntry entry) {
            // Reversed so the key starts at the simple name, the same order TrySearchTree builds.
            var parts=entry.NameParts.Reverse().ToList();
            this.Tree.Set(parts,entry);
            ++this._numberoftypes;
            // Hook for derived layers. The object-factory layer reads IsInterface, IsClass and
            // RuntimeType here, which loads deferred types.
            OnTypeInserted(entry);
        }

        /// <summary>
        /// Entry for a type found by scanning; every property reads the live Type.
        /// </summary>
        class StaticTypeEntry: TypeEntry {
            readonly Type _type;
            public override Type RuntimeType => this._type;
            public override IEnumerable<string> NameParts => this._type.GetTypeNameElements();
            public override string AssemblyQualifiedName => this._type.AssemblyQualifiedName;
            public override bool IsInterface => this._type.IsInterface;
            public override bool IsAbstract => this._type.IsAbstract;
            public override bool IsClass => this._type.IsClass;

            public StaticTypeEntry(Type type) {
                this._type=type;
            }
        }
        /// <summary>
        /// Entry built from a preload record. Flags and name come from the record; the Type is
        /// looked up in the assembly on first access and is null if the assembly does not contain
        /// it.
        /// </summary>
        class DeferredTypeEntry: TypeEntry {
            readonly Assembly _assembly;
            readonly string _fullname;
            readonly DeferredTypeInfo _info;
            readonly string[] _nameparts;
            readonly Lazy<Type> _lazytype;

            public override IEnumerable<string> NameParts => this._nameparts;
            public override Type RuntimeType => this._lazytype.Value;
            public override string AssemblyQualifiedName => this._info.AssemblyQualifiedName;
            public override bool IsInterface => this._info.IsInterface;
            public override bool IsAbstract => this._info.IsAbstract;
            public override bool IsClass => this._info.IsClass;

            public DeferredTypeEntry(string fullname,Assembly assembly,DeferredTypeInfo info) {
                this._info=info;
                this._assembly=assembly;
                this._fullname=fullname;
                this._nameparts=fullname.Split('.');
                this._lazytype=new Lazy<Type>(this.LoadType);
            }
            private Type LoadType() => _assembly.GetType(_fullname);
        }
        /// <summary>
        /// Holds one preload element's three flags and its assembly-qualified name.
        /// </summary>
        class DeferredTypeInfo {
            public bool IsInterface;
            public bool IsAbstract;
            public bool IsClass;
            public string AssemblyQualifiedName;
        }
    }
}
