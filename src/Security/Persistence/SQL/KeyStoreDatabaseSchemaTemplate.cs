/*
 * Builds the key store SQL schema template under a fixed application name and version. Each of
 * five embedded scripts, named by its object plus ".sql", is read into a schema object and added
 * in list order.
 */
using Common;
using Common.Data;
using System;

namespace Security.Persistence.SQL
{
    public class KeyStoreDatabaseSchemaTemplate : SqlSchemaTemplate
    {
        public KeyStoreDatabaseSchemaTemplate()
        {
            ApplicationName = "KeyStoreDatabaseSchema";
            Version = $"1.0.1732";

            var objectnames = new[] {

                "KEYSTORE_LABEL",
                "KEYSTORE_ENTRY",
                "KEYSTORE_READ",
                "KEYSTORE_WRITE",
                "KEYSTORE_DELETE"
            };

            var reader = new SqlSchemaObjectReader();
            var assembly = GetType().Assembly;

            foreach (var objectname in objectnames)
            {
                using (var scriptstream = assembly.GetResourceStream(objectname + ".sql"))
                    AddObject(reader.Read(scriptstream));
            }
        }
    }
}
