/*
 * Pairs a collection manifest publication with its collection security in two public fields, with
 * no behavior of its own.
 */
using System.Security.Cryptography;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Streams.Data;
using Common;
using Common.Data;

namespace DORLERIA.Replication
    {
    public class ReplicationBindResult
        {
        public CollectionManifestPublication Manifest;
        public ICollectionSecurity COLSEC;
        }
    }
