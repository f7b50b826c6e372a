/*
 * Turns a semicolon-separated key=value connection string into ConnectionParameters and gets an
 * engine adapter for them from the shared ConnectionPool. ParseDictionary splits the text, and
 * ParseParameters maps the known keys onto fields and rejects a Server key or a missing Data
 * Source. OpenConnection goes one step further: it wraps the adapter in a VdbConnection and opens
 * it.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Client
{
    public class ConnectionStringParser
    {
        public const string BlockDeviceDriverParameterName = "BlockDeviceDriver";
        public const string DataSourceParameterName = "Data Source";
        public const string InitialCatalogParameterName = "Initial Catalog";
        public const string ServerParameterName = "Server";        
        public const string SecurityParameterName = "Security";
        public const string KeyIdentifierParameterName = "KeyID";

        private Dictionary<string, string> ParseDictionary(string cs)
        {
            string[] pairs = cs.Split(';');
            // Keys compare case-insensitively, so "data source" and "Data Source" land on the same
            // entry; a repeated key keeps its last value.
            var dictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);            
            foreach (var p in pairs)
            {
                // Pieces are trimmed, so " Initial Catalog = main " gives key "Initial Catalog"
                // and value "main"; a piece with no '=' is skipped, and text after a second '=' is
                // not kept.
                var kv = p.Split('=').Select(k => k.Trim()).ToArray();
                if (kv.Length > 1)
                {
                    dictionary[kv[0]] = kv[1];
                }
            }
            return dictionary;
        }

        private ConnectionParameters ParseParameters(string cs)
        {
            var parameters = new ConnectionParameters();            
            var dictionary = ParseDictionary(cs);
            // A Server key with any value ends parsing with NotSupportedException, before Data
            // Source is checked.
            if (dictionary.TryGetValue(ServerParameterName, out parameters.Server))
            {
                throw new NotSupportedException("E3075-09: SOLDATRA remoting is not currently supported.");
            }
            // Data Source is the only required key, so an empty connection string fails here with
            // E2302-02.
            if (!dictionary.TryGetValue(DataSourceParameterName, out parameters.DirectoryPath))
            {
                throw new ArgumentException("E2302-02: SOLDATRA connection string element " + DataSourceParameterName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is required.");
            }
            // The remaining keys are optional; an absent key leaves its string field null, as
            // TryGetValue writes default on a miss.
            dictionary.TryGetValue(InitialCatalogParameterName, out parameters.InitialCatalog);
            dictionary.TryGetValue(BlockDeviceDriverParameterName, out parameters.BlockDeviceDriver);
            if (dictionary.TryGetValue(SecurityParameterName, out parameters.SecurityMethod))
            {
            }
            dictionary.TryGetValue(KeyIdentifierParameterName, out parameters.SecurityKeyIdentifier);
            dictionary.TryGetValue("Engine", out parameters.EngineSelection);
            if (!dictionary.TryGetValue("SchemaDLL", out parameters.SchemaDLL))
            {
                parameters.SchemaDLL = "default";
            }            
            string createdClause;
            if (dictionary.TryGetValue("CreateIf", out createdClause))
            {
            }
            return parameters;
        }

        public IDataEngineAdapter ParseConnectionString(string cs)
        {
            var parameters = ParseParameters(cs);            
            var adapter = ConnectionPool.Instance.GetAdapter(parameters);
            return adapter;
        }

        public static VdbConnection OpenConnection(string cs)
        {
            var parser = new ConnectionStringParser();
            var adapter = parser.ParseConnectionString(cs);
            // Because it is built with the adapter constructor, the connection holds the adapter
            // as shared, and its Close does not release it to the pool.
            var connection = new VdbConnection(adapter);
            connection.Open();
            return connection;
        }

    }
}
