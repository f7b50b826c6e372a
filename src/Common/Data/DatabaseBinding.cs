/*
 * Plain public fields describing one database binding; nothing here validates, requires, or
 * connects them.
 */
using System;
using System.Data;

namespace Common.Data
{
    public class DatabaseBinding
    {
        public string ConnectionString;
        public Type ConnectionClassType;

        public Func<IDbConnection> Factory;

        public string Provider;

        public Type SchemaHostType;
    }
}
