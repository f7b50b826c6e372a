/*
 * Storage method with a public constructor and no members of its own.
 */
namespace Security.Methods.Storage
{
	public class FileStorageMethod : StorageMethod
	{
		public FileStorageMethod () : base ()
		{
		}
	}
}
