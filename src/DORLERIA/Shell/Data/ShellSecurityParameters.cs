/*
 * Pairs a file name with a password, which is kept as an untyped object.
 */
namespace DORLERIA.Shell.Data
{
	public class ShellSecurityParameters
	{
		#region Data

		public string FileName;

		public object Password;

		#endregion
	}
}
