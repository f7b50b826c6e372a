namespace DORLERIA.Shell.Data
{
	/// <summary>
	/// Options of a shell run: set by the host before RunCmdl and by the command line options
	/// (-v, --background, -a, --rsh) that RunCmdl parses.
	/// </summary>
	public class CommandLineParameters
	{
		#region Data

		/// <summary>
		/// Application mounted at start (-a), e.g. "chat"; null mounts none.
		/// </summary>
		public string Application;

		/// <summary>
		/// Path the application (-a) is mounted at; null mounts it at "application/&lt;name&gt;".
		/// </summary>
		public string ApplicationMountPath;

		/// <summary>
		/// Run without the console loop (--background): RunCmdl returns after start-up.
		/// </summary>
		public bool Background;

		/// <summary>
		/// Project directory handed to the configuration; null keeps its default.
		/// </summary>
		public string ProjectDirectory;

		/// <summary>
		/// Start the remote shell (--rsh).
		/// </summary>
		public bool RemoteShell;

		/// <summary>
		/// Address the remote shell listens on; loopback unless set.
		/// </summary>
		public string RemoteShellAddress;

		/// <summary>
		/// Port the remote shell listens on; the remote shell's own default unless set.
		/// </summary>
		public string RemoteShellPort;

		/// <summary>
		/// Address of the application server.
		/// </summary>
		public string ServerAddress;

		/// <summary>
		/// Full or partial name of the application server's class; null starts no server.
		/// </summary>
		public string ServerClass;

		/// <summary>
		/// Port of the application server.
		/// </summary>
		public string ServerPort;

		/// <summary>
		/// Verbose output (-v).
		/// </summary>
		public bool Verbose;

		#endregion

		#region Methods

		/// <summary>
		/// A copy, so the actual parameters of a run stay apart from the ones set for the next.
		/// </summary>
		public CommandLineParameters Clone() => (CommandLineParameters)MemberwiseClone();

		#endregion
	}
}
