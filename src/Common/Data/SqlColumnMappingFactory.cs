/*
 * Builds the Mapping object that copies one result column into a record member. A dotted member
 * path becomes a chain of ContainerMapping objects ending in a leaf chosen by the column's CLR
 * type and the member's type. An exact match uses a built-in table and a few fixed pairs convert
 * between types. Any other pair must first be registered through RegisterMapping, or building
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Data.Mappings;

namespace Common.Data
{
    public class SqlColumnMappingFactory
    {
        #region data

        /// <summary>
        /// Maps a column type to its leaf mapping class for exact matches; filled once by the
        /// initializer and only read afterwards.
        /// </summary>
        private static readonly Dictionary<Type, Type> _directmappings = new Dictionary<Type, Type>()
        {
            { typeof(string), typeof(StringMapping) },
            { typeof(int), typeof(Int32Mapping) },
            { typeof(long), typeof(Int64Mapping) },
            { typeof(DateTime), typeof(DateTimeMapping) },
            { typeof(byte[]), typeof(BinaryMapping) },
            { typeof(decimal), typeof(DecimalMapping) },
            { typeof(double), typeof(DoubleMapping) },
            { typeof(bool), typeof(BooleanMapping) },
            { typeof(Guid), typeof(GuidMapping) },
        };

        /// <summary>
        /// Registered conversions shared by the whole process, keyed by MakeTransKey; every read
        /// and write locks on this dictionary.
        /// </summary>
        private static readonly Dictionary<string, Type> _transmappings = new Dictionary<string, Type>();

        #endregion
        /// <summary>
        /// For path ["Address", "City"] on a Customer record, the first pass makes a
        /// ContainerMapping for Address and moves recordtype to its type. The second pass makes the
        /// leaf for City and adds it under that container, and the container is returned. An empty
        /// path returns null.
        /// </summary>
        public static Mapping BuildColumnMapping(Type recordtype, string[] path, int index, Type fieldtype)
        {
            Mapping result = null, head = null;

            // Each pass drops the first path element, so path[0] is always the current member.
            for (; 0 < path.Length; path = path.Skip(1).ToArray())
            {
                string fname = path[0];
                FieldOrPropertyMember fldmeb = recordtype.GetDataMember(fname);
                Mapping mapping;

                if (path.Length > 1)
                {
                    mapping = new ContainerMapping(fldmeb, index);
                    recordtype = fldmeb.Type;    // for next iteration
                }
                else
                {   // the last field
                    mapping = BuildColumnMapping(fieldtype, fldmeb, index);
                }

                if (result == null)
                    head = result = mapping;
                else
                {
                    // Only non-last elements produce containers, so result is always a
                    // ContainerMapping when an inner mapping is added.
                    result.AddInnerMapping(mapping);
                    result = mapping;
                }
            }

            return head;
        }
        /// <summary>
        /// Cases are tried in order: an exact or object member, then the fixed conversions, then
        /// registered ones. A Nullable&lt;int&gt; member is not equal to an int column, so it
        /// reaches the registered lookup.
        /// </summary>
        public static Mapping BuildColumnMapping(Type fieldtype, FieldOrPropertyMember member, int index)
        {   // the member could be a Field, Property or other data-member

            Mapping mapping;
            Type membertype = member.Type;

            // exact type match
            if (membertype == fieldtype || membertype == typeof(object))
            {
                Type mapclass;
                // For an object member the column type alone selects the class, and a type outside
                // the table throws.
                if (_directmappings.TryGetValue(fieldtype, out mapclass))
                {
                    mapping = (Mapping)Activator.CreateInstance(mapclass);
                }
                else
                {
                    throw new NotSupportedException($"E3533-02: query applicator data-type [{fieldtype.FullName}] was not supported.");
                }
            }
            else if (fieldtype == typeof(int) && membertype.IsEnum)
            {
                mapping = new EnumMapping(membertype);
            }
            else if (fieldtype == typeof(int) && membertype == typeof(string))
            {
                mapping = new Int32ToStringMapping();
            }
            else if (fieldtype == typeof(int) && membertype == typeof(bool))
            {
                mapping = new Int32ToBooleanMapping();
            }
            else if (fieldtype == typeof(long) && membertype == typeof(decimal))
            {
                mapping = new Int64ToDecimalMapping();
            }
            else if (fieldtype == typeof(DateTime) && membertype == typeof(string))
            {
                mapping = new DateTimeToStringMapping();
            }
            else
            {   // look for a registered trans-type
                Mapping result = TryGetMapping(fieldtype, membertype);
                if (result != null)
                    mapping = result;
                else
                    throw new NotSupportedException($"E3533-01: SQL column mapping member [{member.Name}] mapping [{fieldtype.FullName}] to [{membertype.FullName}] was not supported.");
            }

            // Member and Index are set here for every leaf, including ones created from registered
            // classes.
            mapping.Member = member;
            mapping.Index = index;

            return mapping;
        }
        /// <summary>
        /// Creates a new instance of the registered class with its parameterless constructor, or
        /// returns null when no class is registered for the pair.
        /// </summary>
        private static Mapping TryGetMapping(Type fieldtype, Type membertype)
        {
            string key = MakeTransKey(fieldtype, membertype);
            Type mapclass;
            Mapping result = null;

            lock (_transmappings)
            {
                if (_transmappings.TryGetValue(key, out mapclass))
                {
                    result = (Mapping)Activator.CreateInstance(mapclass);
                }
            }

            return result;
        }

        public static void RegisterMapping(Type dbtype, Type membertype, Type mappingtype)
        {
            string key = MakeTransKey(dbtype, membertype);

            lock (_transmappings)
            {
                // The first registration for a pair wins, and later ones for the same pair are
                // ignored without error.
                if (!_transmappings.ContainsKey(key))
                    _transmappings.Add(key, mappingtype);
            }
        }

        /// <summary>
        /// For an int column and a string member the key is "System.Int32 -&gt; System.String".
        /// </summary>
        private static string MakeTransKey(Type dbtype, Type membertype) => $"{dbtype.FullName} -> {membertype.FullName}";
    }
}
