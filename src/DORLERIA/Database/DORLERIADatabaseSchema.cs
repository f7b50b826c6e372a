/*
 * Describes the DORLERIA SQL schema: an application name, a schema version string, and the table
 * and stored-procedure scripts loaded from embedded resources of this assembly, including the
 * read, traverse and bindings procedures that DORLERIADatabaseReader calls.
 */
using System;
using Common.Data;

namespace DORLERIA.Database
{
    public class DORLERIADatabaseSchema : SqlSchemaTemplate
    {
        public DORLERIADatabaseSchema()
        {
            // nameof gives the literal class name, so the application name stays the same even in
            // a subclass.
            ApplicationName = nameof(DORLERIADatabaseSchema);
            Version = "1.0.5053.6";
            // GetType() is the runtime type, so a subclass in another assembly would look up these
            // resource names in its own assembly. Table scripts are listed before the procedures.
            AddResourceFiles
            (
                GetType().Assembly,
                "DORLERIA_USER",
                "DORLERIA_REPOSITORY",
                "DORLERIA_CONTENT",
                "DORLERIA_COLLECTION",
                "DORLERIA_CHANGE_SET",
                "DORLERIA_NAME",
                "DORLERIA_CHANGE",
                "DORLERIA_REPLICATION",
                "DORLERIA_STREAM_REPOSITORY",
                "DORLERIA_STREAM_LOCATOR",
                "DORLERIA_STREAM_BINDING",
                "DORLERIA_P_UserRegister",
                "DORLERIA_P_RepositoryRegister",
                "DORLERIA_P_CollectionRegister",
                "DORLERIA_P_CollectionTraverse",
                "DORLERIA_P_ContentRegister",
                "DORLERIA_P_StreamRegister",
                "DORLERIA_P_StreamBinding",
                "DORLERIA_P_ChangeSetWrite",
                "DORLERIA_P_ChangeSetRead",
                "DORLERIA_P_ChangeWrite",
                "DORLERIA_P_ChangeSetAggregate",
                "DORLERIA_P_CollectionDelete",
                "DORLERIA_P_CollectionRead",
                "DORLERIA_P_CollectionBindings",
                "DORLERIA_P_Repository_PUT",
                "DORLERIA_P_Repository_GET",
                "DORLERIA_P_StreamWrite",

                "DORLERIA_P_Replication_PULL",
                "DORLERIA_P_ReplicationQuery",
                "DORLERIA_P_ReplicationSetup",
                "DORLERIA_P_ReplicationReport",
                "DORLERIA_P_ReplicationControl"
            );
        }
    }
}
