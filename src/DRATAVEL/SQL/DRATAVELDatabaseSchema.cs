using Common.Data;

namespace DRATAVEL.SQL
{
    /* =============================================================== */
    /// <summary>
    /// The database schema of a CUBE host: the tables first, then the procedures of the accessor
    /// (scripts embedded beside this class, in the dialect of the VDB engine).
    /// </summary>
    public class DRATAVELDatabaseSchema : SqlSchemaTemplate
    /* =============================================================== */
    {
        public DRATAVELDatabaseSchema ()
        {
            ApplicationName = "DRATAVEL";
            Version = "2.0.5137.1";

            AddResourceFiles
            (
                GetType ().Assembly,
                "CUBE_U_USER",
                "CUBE_U_PERMISSION",
                "CUBE_U_SESSION",
                "CUBE_U_CERTIFICATE",
                "CUBE_U_ANCHOR_ATTACHMENT",
                "CUBE_U_CONTENT",
                "CUBE_U_CONTAINER",
                "CUBE_U_RETENTION",
                "CUBE_U_SUBSCRIPTION",
                "CUBE_U_GROUP_MEMBER",
                "CUBE_U_CONFIGURATION",
                "CUBE_U_BACKUP",
                "CUBE_U_JOB",
                "CUBE_U_POLICY",

                "CUBE_P_CertificateRegister",
                "CUBE_P_CertificateLookup",
                "CUBE_P_ContentRead",
                "CUBE_P_ContentReport",
                "CUBE_P_ContentInfo",
                "CUBE_P_ContentListing",
                "CUBE_P_ContentContainerRegister",

                "CUBE_P_Attach",
                "CUBE_P_Query",
                "CUBE_P_Delete",
                "CUBE_P_RetentionControl",
                "CUBE_P_RetentionCollect",
                "CUBE_P_Status",
                "CUBE_P_Subscribe",
                "CUBE_P_Quota",

                "CUBE_P_GroupMemberRegister",
                "CUBE_P_AccessControl",
                "CUBE_P_PermissionsRead",
                "CUBE_P_ConfigurationControl",

                "CUBE_P_AuthRequest",
                "CUBE_P_AuthValidate",
                "CUBE_P_AuthCheck",
                "CUBE_P_AuthClientCertificate",

                "CUBE_P_BackupSetup",
                "CUBE_P_BackupInquiry",
                "CUBE_P_BackupReport",
                "CUBE_P_ReplicationStatus",
                "CUBE_P_JobFetch",
                "CUBE_P_JobReport",
                "CUBE_P_JobSchedule",

                "CUBE_P_ReplicationRead",
                "CUBE_P_RW_Anchor",
                "CUBE_P_RW_Attachment",
                "CUBE_P_RW_AccessControl",
                "CUBE_P_RW_Policy",
                "CUBE_P_RW_Retention",
                "CUBE_P_RW_Signature"
            );
        }
    }
}
