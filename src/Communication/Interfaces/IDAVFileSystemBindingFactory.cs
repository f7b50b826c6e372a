namespace Communication.Interfaces
{
	/// <summary>
	/// Makes the file system binding for a request (or another factory).
	/// </summary>
	public interface IDAVFileSystemBindingFactory
	{
		object Create();
	}
}
