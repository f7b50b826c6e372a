namespace BRIVOTEC.Consensus.Database
{
	using DRATAVEL.SQL;
	using Common.Data;


	/// <summary>
	/// Schema template the installer applies. It names the application, sets a version and lists
	/// script resources, including several procedures that the accessor calls by name.
	/// </summary>
	internal class BRIVOTECDatabaseSchema : SqlSchemaTemplate
	{
		public BRIVOTECDatabaseSchema()
		{
			base.ApplicationName	= "BRIVOTEC";
			base.Version		= "1.5.4061.1";
			// Resources are looked up in the assembly of the runtime type.
			base.AddResourceFiles
			(
				GetType().Assembly,

				"CUBE_U_NETWORK_NODE",
				"CUBE_U_CONSENSUS_KEY",
				"CUBE_U_MASTER",
				"CUBE_U_MASTER_ACTIVE",
				"CUBE_U_ATTACHMENT",

				"CUBE_P_NetworkNodeRegister",
				"CUBE_P_NodeOpen",
				"CUBE_P_NodeLoad",
				"CUBE_P_NodeSynchronize",

				"CUBE_P_MasterLoad",
				"CUBE_P_MasterRegister",
				"CUBE_P_MasterCapture",
				"CUBE_P_MasterLoose",

				"CUBE_P_AttachmentCapture",
				"CUBE_P_AttachmentRead"
			);
		}
	}
}
