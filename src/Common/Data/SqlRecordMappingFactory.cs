using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Common.Data
{
    /// <summary>
    /// Builds and caches the column mappings for a reader's column set.
    /// </summary>
    public class SqlRecordMappingFactory
    {
        /// <summary>
        /// Keyed by record type together with column names and types.
        /// </summary>
        private static readonly Dictionary<string, Mappings.Mapping[]> _cache = new Dictionary<string, Mappings.Mapping[]>();

        public static Mappings.Mapping[] GetRecordMapping(IDataReader reader, System.Type recordtype, int startindex = 1)
        {
            // record mapping could not be cached for individual IDataRecord
            // because sub-field recreation is requried for each read

            string key = "[" + recordtype.AssemblyQualifiedName + "]" + GetFieldSetKey(reader, startindex);
            Mappings.Mapping[] mapping;

            // The lock covers creation as well as lookup, so each column set is built only once.
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out mapping))
                {
                    // Columns that match no member leave a null slot, and slots before startindex
                    // are always null.
                    mapping = CreateMapping(reader, recordtype, startindex);
                    _cache[key] = mapping;
                }
            }

            return mapping;
        }

        private static Mappings.Mapping[] CreateMapping(IDataReader reader, System.Type recordtype, int startindex = 1)
        { // index=0 is reserved for actual record object

            // Sized to FieldCount so a slot's position equals its column ordinal.
            Mappings.Mapping[] mapping = new Mappings.Mapping[reader.FieldCount];

            for (int fi = startindex; fi < reader.FieldCount; fi++)
            {
                string fieldname = reader.GetName(fi);
                System.Type membertype = reader.GetFieldType(fi);

                // both Property and Field can be select as UPPER case!!!!
                FieldOrPropertyMember fldmeb = recordtype.TryGetDataMember(fieldname);

                if (fldmeb != null)
                {   // create compiled mapping object
                    mapping[fi] = SqlColumnMappingFactory.BuildColumnMapping(membertype, fldmeb, fi);
                }
                else
                {
                    Log.CreateWarning().WithHeader($"W4456-05: record [{recordtype.Name}] field {fieldname.Quote()} was not mapped; ignored.").Submit();
                }
            }

            return mapping;
        }

        /// <summary>
        /// Two readers share a key only when names, types and order all match from startindex on.
        /// For example, an id int column gives "(id:System.Int32)".
        /// </summary>
        private static string GetFieldSetKey(IDataReader reader, int startindex)
        {
            int fcount = reader.FieldCount; StringBuilder temp = new StringBuilder();

            for (int fi = startindex; fi < fcount; fi++)
            {
                temp.AppendFormat("({0}:{1})", reader.GetName(fi), reader.GetFieldType(fi));
            }

            return temp.ToString();
        }
    }
}
