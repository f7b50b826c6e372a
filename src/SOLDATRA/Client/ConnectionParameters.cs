/*
 * Carries the setting strings for one engine connection; ConnectionPool hashes the non-null ones
 * into its pool key and builds adapters from them.
 */
using System.Security;

using Common;
using Security.P4363;
using SOLDATRA.Interfaces;
using SOLDATRA.BlockDevices;
using SOLDATRA.Engine;

namespace SOLDATRA.Client
{
    public
    class ConnectionParameters
    {
        public string Server;
        public string DirectoryPath;
        public string InitialCatalog;
        public string BlockDeviceDriver;
        public string SecurityMethod;
        public string SecurityKeyIdentifier;
        public string SchemaDLL;
        public string EngineSelection;
        public string CreateIf;
    }
}
