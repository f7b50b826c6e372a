/*
 * Declares the type sets of the Common assembly. Each class returns a fixed list of types, either
 * as a freshly yielded sequence or as a static array created once per class. CommonTypeSet is
 * composite: it names CommonExtensionsTypeSet both in its IncludeType attribute and in
 * GetTypeSets, lists its own types separately, and leaves the combined list to
 * CompositeTypeSetHelper. COMMON_ComponentTypeSet names the other set classes themselves alongside
 * further individual types.
 */
using System;
using System.Collections.Generic;

namespace Common.Configuration {
    /// <summary>
    /// Extension helper classes, yielded in the same order each time the sequence is enumerated;
    /// nothing is cached between enumerations.
    /// </summary>
    public class CommonExtensionsTypeSet : ITypeSet {
        public IEnumerable<Type> GetTypes() {
            yield return typeof (ServiceProviderExtensions);
            yield return typeof (RuntimeAssemblyExtensions);
            yield return typeof (NBStreamExtensions);
            yield return typeof (StringExtensions);
            yield return typeof (StreamExtensions);
            yield return typeof (Permutation);
            yield return typeof (PathBuilderExtensions);
            yield return typeof (TypeExtensions);
            yield return typeof (ExceptionExtensions);
            yield return typeof (IEnumerableExtensions);
        }
    }

    public class CommonHtmlTypeSet : ITypeSet {
        /// <summary>
        /// HTML model, writer, rewriting and element types. The array is built once, and GetTypes
        /// hands out this same array instance on every call.
        /// </summary>
        private static readonly Type[] _types = new Type[] {
            typeof (Common.Html.HtmlContainer),
            typeof (Common.Html.HtmlElement),
            typeof (Common.Html.HtmlElementFactory),
            typeof (Common.Html.HtmlWriterBase),
            typeof (HtmlWriterExtensions),
            typeof (Common.Html.IBrowserHtmlWriter),
            typeof (Common.Html.HtmlCompactifier),
            typeof (Common.Html.HtmlEncoding),
            typeof (Common.Html.HtmlRewriter),
            typeof (Common.Html.HtmlElementExtensions),
            typeof (Common.Html.StaticHtmlResourceManager),
            typeof (Common.Html.HtmlShapeContext),
            typeof (Common.Html.Elements.Div),
            typeof (Common.Html.Elements.IFrame),
            typeof (Common.Html.Elements.Input),
            typeof (Common.Html.Elements.Hyperlink),
            typeof (Common.Html.Elements.Section)
        };

        public IEnumerable<Type> GetTypes() => _types;
    }

    /// <summary>
    /// NB reader and writer interfaces, their stream implementations and their extension classes.
    /// NBStreamExtensions also appears in CommonExtensionsTypeSet, so a type can belong to more
    /// than one set.
    /// </summary>
    public class CommonNBTypeSet : ITypeSet {
        public IEnumerable<Type> GetTypes() {
            yield return typeof (INBReader);
            yield return typeof (INBWriter);
            yield return typeof (NBStreamExtensions);
            yield return typeof (NBInterfaceExtensions);
            yield return typeof (NBStreamWriter);
            yield return typeof (NBStreamReader);
        }
    }

    /// <summary>
    /// Internal, so only this assembly can use it; COMMON_ComponentTypeSet lists it as a type.
    /// </summary>
    internal class CommonTestingTypeSet : ITypeSet {
        private static readonly Type[] _types = new Type[] {
            typeof (Common.Testing.IDatabaseTestUtility)
        };

        public IEnumerable<Type> GetTypes() => _types;
    }

    /// <summary>
    /// The attribute names the included set as metadata, while GetTypeSets supplies an instance of
    /// the same set.
    /// </summary>
    [IncludeType(new Type[] { typeof (CommonExtensionsTypeSet) })]
    public class CommonTypeSet : ICompositeTypeSet, ITypeSet {
        private static readonly Type[] _types = new Type[] {
            typeof (RationalNumber),
            typeof (DependencyGraph),
            typeof (CommandDictionary),
            typeof (Common.Logging.CaptureFollower),
            typeof (PartialTypeResolver),
            typeof (Common.Tokenization.TokenReader),
            typeof (Common.Tokenization.TokenWriter),
            typeof (DateTimeEncoding),
            typeof (Common.Keywords.KeywordExtractor),
            typeof (Common.Logging.TraceWriteStream),
            typeof (MultiplexStreamSource),
            typeof (MultiplexStreamSourceAsync),
            typeof (ByteArrayComparer),
            typeof (BinaryParser),
            typeof (PathBuilder),
            typeof (DigestFormatter),
            typeof (NameValidation),
            typeof (Log),
            typeof (Common.Logging.LogMessageCollection),
            typeof (Common.Logging.LogContextFactory),
            typeof (ClassTrace),
            typeof (Common.Logging.ConsoleLogFollower),
            typeof (Common.Logging.LocalFileLogWriter),
            typeof (Common.Logging.ConsoleErrorFollower),
            typeof (LogMessageExtensions),
            typeof (HexDump),
            typeof (HexEncoding),
            typeof (Common.Logging.TraceReadStream),
            typeof (Common.Logging.TraceWriteStream),
            typeof (Common.Logging.TraceLogFollower),
            typeof (Common.Logging.ILogForwarder),
            typeof (ObjectFactory),
            typeof (ObjectFactorySetup),
            typeof (ObjectFactoryAttribute),
            typeof (WaitableEvent),
            typeof (WaitableContext),
            typeof (WaitableEventQueue<>),
            typeof (EventStateMachine<,>),
            typeof (TypeCollection),
            typeof (SerializationTypeCollection),
            typeof (Common.Tokenization.TokenReader),
            typeof (Common.Tokenization.TokenWriter),
            typeof (SyntaxTokenizerAttribute),
            typeof (Common.Tokenization.RuleSets.DefaultRuleSetWithXml),
            typeof (Common.Tokenization.RuleSets.CFSLRuleSet),
            typeof (TimerScheduler),
            typeof (CommandBuffer),
            typeof (VersatileCommandLineParser),
            typeof (WildcardFactory),
            typeof (ProcessRunner),
            typeof (DisposalContext),
            typeof (PersistedEnumValuesAttribute),
            typeof (LiteralReferencesExistAttribute),
            typeof (StyleAttribute),
            typeof (HtmlConverterBindingAttribute),
            typeof (UriConverter),
            typeof (ServiceContainer),
            typeof (ICookieContainerFactory),
            typeof (RedirectingProcessRunner),
            typeof (DynamicTypeSet),
            typeof (SyntaxSpecificationAttribute),
            typeof (SyntaxParsingOptionsAttribute),
            typeof (OperatingSystemDetector),
            typeof (PeerStatusMap<,>),
            typeof (Predicate),
            typeof (PredicateFactory),
            typeof (SigmoidTimer),
            typeof (Common.Keywords.KeywordUtilities),
            typeof (Common.Keywords.KeywordStatistics),
            typeof (Common.InformationSchema.DocumentMetaData),
            typeof (BiTree),
            typeof (Common.Exceptions.IExceptionFromUserIncident),
            typeof (CopyStreamAsync),
            typeof (ServiceQualityMonitor),
            typeof (PartialReadStream),
            typeof (Common.Tokens.TokenKindFactory),
            typeof (CommandTokenizer)
        };

        // Returns only the types listed directly in this class; the included extension set's types
        // are not part of this sequence.
        public IEnumerable<Type> GetAdditionalTypes() => _types;

        // The full list is produced by CompositeTypeSetHelper.GetAllTypes, which receives this
        // instance.
        public IEnumerable<Type> GetTypes() => CompositeTypeSetHelper.GetAllTypes(this);

        // Each enumeration creates a new CommonExtensionsTypeSet.
        public IEnumerable<ITypeSet> GetTypeSets() {
            yield return new CommonExtensionsTypeSet();
        }
    }

    /// <summary>
    /// XML serializer, writer and extension types, yielded one by one.
    /// </summary>
    public class CommonXmlTypeSet : ITypeSet {
        public IEnumerable<Type> GetTypes() {
            yield return typeof (Common.Xml.IXmlSerializer);
            yield return typeof (Common.Xml.XmlAttributeExtensions);
            yield return typeof (Common.Xml.XmlSerializableExtensions);
            yield return typeof (Common.Xml.RewritingXmlWriter);
            yield return typeof (Common.Xml.XmlDocumentExtensions);
        }
    }

    /// <summary>
    /// The first six entries are the type-set classes of this file, listed as types rather than by
    /// their contents. They are followed by individual types, including the open generic types
    /// WaitableEventTask&lt;&gt; and OrderedSet&lt;&gt;.
    /// </summary>
    internal class COMMON_ComponentTypeSet : ITypeSet {
        private static readonly Type[] _types = new Type[] {
            typeof (CommonExtensionsTypeSet),
            typeof (CommonHtmlTypeSet),
            typeof (CommonNBTypeSet),
            typeof (CommonTypeSet),
            typeof (CommonXmlTypeSet),
            typeof (CommonTestingTypeSet),
            typeof (NameValueCollectionExtensions),
            typeof (NameValueParser),
            typeof (NaturalComparer),
            typeof (TypeCacheBase),
            typeof (ObjectDebugFormatter),
            typeof (Common.Exceptions.ServiceBusyException),
            typeof (ColumnDescriptorAttribute),
            typeof (DataSetDescriptorAttribute),
            typeof (Common.Stateful.WaitableEventAsyncResult),
            typeof (Common.Stateful.StatefulObject),
            typeof (Common.Stateful.StatefulStream),
            typeof (Common.Stateful.WaitableEventTask<>),
            typeof (Common.Collections.OrderedSet<>),
            typeof (ObjectNumberFactory)
        };

        public IEnumerable<Type> GetTypes() => _types;
    }

    /// <summary>
    /// Data-access types: connection factories, command and reader helpers, schema installation,
    /// column and record mappings, and data extraction.
    /// </summary>
    public class COMMON_DATA_ComponentTypeSet : ITypeSet {
        private static readonly Type[] _types = new Type[] {
            typeof (Common.Data.IDbConnectionFactory),
            typeof (Common.Data.DbConnectionFactory),
            typeof (Common.Data.DbProviderDetector),
            typeof (Common.Data.DbCommandContext),
            typeof (Common.Data.IDbCommandExtensions),
            typeof (Common.Data.IDbDataReaderExtensions),
            typeof (Common.Data.IDbCommandQueryPlan),
            typeof (Common.Data.SqlSchemaTemplate),
            typeof (Common.Data.SqlSchemaInstaller),
            typeof (Common.Data.SqlSchemaObjectReader),
            typeof (Common.Data.MsSqlSchemaHost),
            typeof (Common.Data.SqlColumnMappingFactory),
            typeof (Common.Data.Mappings.CustomMapping),
            typeof (Common.Data.SqlRecordMappingFactory),
            typeof (Common.Data.CsvToTableReader),
            typeof (Common.Data.MsSqlDataSetExtractor)
        };

        public IEnumerable<Type> GetTypes() => _types;
    }

    internal class COMMON_LOGGING_ComponentTypeSet {
        /// <summary>
        /// Logging forwarding, log serialization and performance statistics types, held in a
        /// private static array.
        /// </summary>
        private static readonly Type[] _types = new Type[] {
            typeof (Common.Logging.HttpLogMessageForwarder),
            typeof (Common.Logging.LogMessageBinarySerializer),
            typeof (Common.Statistics.PerformanceMonitor),
            typeof (Common.Statistics.PerformanceEvent)
        };
    }
}
