namespace DORLERIA.Shell.Data
{
	/// <summary>
	/// Describes a result of <see cref="DORLERIAConsoleInstructionContext.Checksum"/> command.
	/// </summary>
	public class ChecksumResult
	{
		#region Data

		/// <summary>
		/// Fields filled by the checksum command; NumberOfBytes is long to hold totals past int
		/// range.
		/// </summary>
		public string WorkspaceURI;

		public int NumberOfFiles;

		public int NumberOfDirectories;

		public long NumberOfBytes;

		public byte[] Digest;

		public string Format;

		#endregion

	}
}
