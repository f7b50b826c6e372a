/*
 * Lists the core MI component types as a fixed set and exposes them through the ITypeSet
 * interface.
 */
using System;
using System.Collections.Generic;
using Common;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.Attributes;
using MIF.Extensions;
using MIF.Reader;
using MIF.Serialization;

namespace MIF.Configuration
{
    class MIF_CommonComponentTypeSet : ITypeSet
    {
        /// <summary>
        /// Returns the shared static array itself, so every caller sees the same sequence in
        /// declaration order.
        /// </summary>
        public IEnumerable<Type> GetTypes() => _types;

        /// <summary>
        /// Holds 23 types: data classes, converters, the manager, serialization, attributes and a
        /// diagnostics trace flag. A new common MI type is enumerated by GetTypes only once it is
        /// added here.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(IMISource),
            typeof(MIConnector),
            typeof(MIDestination),
            typeof(MIEnumerator),
            typeof(MIManager),
            typeof(MISourceBase),
            typeof(MIStatefulObject),
            typeof(MISerializer),
            typeof(MIRecordSet),
            typeof(MIRecordSetFactory),
            typeof(MIResultExtensions),
            typeof(MIResultReader),
            typeof(MIQueryParser),
            typeof(MIQueryAnalyzer),
            typeof(MIRecordSetConverter),
            typeof(MICellTemplateAttribute),
            typeof(MIPipeNameGenerator),
            typeof(MISegment),
            typeof(MIRootSegment),
            typeof(Diagnostics.MITraceFlag),
            typeof(MIErrorInfo),
            typeof(MIErrorConverter),
            typeof(MIAdapterParameters),
        };
    }
}
