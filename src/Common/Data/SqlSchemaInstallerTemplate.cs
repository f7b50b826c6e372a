/*
 * Template for the two tables that SqlSchemaInstaller tracks versions in: appschemaversion holds
 * one version per application, and componentversion holds one checksum per application and
 * component. Each SQL string is only the parenthesised column list, the same shape
 * SqlSchemaObjectReader keeps after an object's name.
 */
using System;

namespace Common.Data
{
    /// <remarks>
    /// Installer uses appschemaversion/componentversion tables to track application version.
    /// </remarks>
    internal class SqlSchemaInstallerTemplate : SqlSchemaTemplate
    {
        public SqlSchemaInstallerTemplate()
        {
            ApplicationName = "SqlSchemaInstaller";
            Version = "1.0.1994";

            AddObject(new SqlSchemaObject(SqlSchemaObjectType.table, "appschemaversion", @"
                (
                    app varchar(64) primary key, 
                    version varchar(64)
                )
            "));          
            
            AddObject(new SqlSchemaObject(SqlSchemaObjectType.table, "componentversion", @"
                (
                    app varchar(64), 
                    component varchar(64), 
                    version varchar(64), 
                    constraint componentversion_PK primary key(app, component)
                )
            "));
        }
    }
}
