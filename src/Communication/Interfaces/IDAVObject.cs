namespace Communication.Interfaces
{
	/// <summary>
	/// A resource of a DAV file system, as a lookup found it (it may not exist).
	/// </summary>
	public interface IDAVObject
	{
		bool IsExisting { get; }

		bool IsFile { get; }

		bool IsCollection { get; }

		string ETag { get; }

		string ContentType { get; }

		/// <summary>
		/// The path of the resource, one segment an element.
		/// </summary>
		string[] Path { get; }
	}
}
