/*
 * Maps X.500 attribute type OIDs to the short names CN, C, O, OU and E and back. It uses two
 * dictionaries that the static constructor fills through AddPair before any lookup can run.
 */
using Serialization.BER;
using System.Collections.Generic;

namespace Security.X500
{
    public static class AttributeNameRFC2253
    {
        static Dictionary<ObjectIdentifier, string> _oidToName = new Dictionary<ObjectIdentifier, string>();
        static Dictionary<string, ObjectIdentifier> _nameToOid = new Dictionary<string, ObjectIdentifier>();

        /// <summary>
        /// An unknown OID falls back to oid.ToString() rather than failing, so callers get dotted
        /// text instead of a short name.
        /// </summary>
        public static string GetName(ObjectIdentifier oid)
        {
            string name;
            if (_oidToName.TryGetValue(oid, out name))
                return name;
            else
                return oid.ToString();
        }

        /// <summary>
        /// Returns null for an unknown name. The default string comparer is ordinal and
        /// case-sensitive, so "cn" does not find "CN".
        /// </summary>
        public static ObjectIdentifier GetOID(string name)
        {
            ObjectIdentifier oid;
            if (_nameToOid.TryGetValue(name, out oid))
                return oid;
            else
                return null;
        }

        /// <summary>
        /// Indexer assignment keeps both maps in step; a repeated OID or name overwrites the
        /// earlier entry instead of throwing.
        /// </summary>
        static void AddPair(ObjectIdentifier oid, string name)
        {
            _oidToName[oid] = name;
            _nameToOid[name] = oid;
        }

        static AttributeNameRFC2253()
        {
            AddPair(ObjectIdentifiers.CommonNameAttribute, "CN");
            AddPair(ObjectIdentifiers.CountryAttribute, "C");
            AddPair(ObjectIdentifiers.OrganizationAttribute, "O");
            AddPair(ObjectIdentifiers.OrganizationUnitAttribute, "OU");
            AddPair(ObjectIdentifiers.EmailAttribute, "E");
        }
    }
}
