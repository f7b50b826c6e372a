/*
 * Holds one schema object's type, name and SQL, with a checksum of the SQL: SHA-256 over
 * SQL.ToUTF8(), encoded by ToBase32. Only the SQL feeds the checksum, so renaming an object leaves
 * it unchanged.
 */
using System;
using System.Security.Cryptography;

namespace Common.Data
{
    public class SqlSchemaObject
    {
        public SqlSchemaObjectType ObjectType { get; private set; }
        public string Name { get; private set; }
        public string SQL { get; private set; }

        public string Checksum { get; private set; }

        public SqlSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail)
        { 
            if(SqlSchemaObjectType.none == sotype) throw new ArgumentNullException(nameof(sotype));     
            if(name == null) throw new ArgumentNullException(nameof(name));

            ObjectType = sotype;
            Name = name;
            SQL = sqltail;

            // calculate checksum
            Checksum = SHA256.Create().ComputeHash(SQL.ToUTF8()).ToBase32();
        }
    }
}
