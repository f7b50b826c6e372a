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

		/// <summary>
		/// The entity tag without quotes, as PROPFIND's getetag gives it and as DAV_GET compares it
		/// with the tags of If-None-Match.
		/// </summary>
		string ETag { get; }

		string ContentType { get; }

		/// <summary>
		/// The path of the resource, one segment an element.
		/// </summary>
		string[] Path { get; }
	}
}
