/*
 * Declares the SessionManager schema at a fixed version. It loads each SQL object from an embedded
 * resource in this class's assembly, named by the key with ".sql" appended, and registers it with
 * the template.
 */
using System.IO;
using System.Reflection;
using Common;
using Common.Data;

namespace Communication.Server.HTTP.SQL
{
    public class SqlWebSessionManagerSchema : SqlSchemaTemplate
    {
        public SqlWebSessionManagerSchema()
        {
            ApplicationName = "SessionManager";
            Version = "1.0.2220";

            var objectkeys = new[]
            {
                "WEB_SESSION",
                "WEB_SESSION_DATA",
                "WEB_SESSION_IDENTITY",
                "WEB_SERVER",

                "WEB_SESSION_LOOKUP",
                "WEB_SESSION_SET",
                "WEB_SESSION_EXPIRE",
                "WEB_SESSION_PURGE",
                "WEB_SESSION_IDENTITY_SET",

                "WEB_SERVER_ENLIST",
                "WEB_SERVER_SELECT",
                "WEB_SERVER_CHANGE",

                "SERVICE_GRANT",
                "SERVICE_GRANT_UPDATE",
                "SERVICE_GRANT_QUERY"
            };

            var reader = new SqlSchemaObjectReader();
            var assembly = GetType().Assembly;
            // Objects are parsed and added in array order, and each resource stream is disposed
            // once its object has been read.
            foreach (var key in objectkeys)
                using (Stream s = assembly.GetResourceStream(key + ".sql"))
                {
                    AddObject(reader.Read(s));
                }
        }
    }
}
