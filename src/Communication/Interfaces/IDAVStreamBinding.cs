using System.IO;

namespace Communication.Interfaces
{
	/// <summary>
	/// The content of a DAV file, opened for writing under the lock the request holds.
	/// </summary>
	public interface IDAVStreamBinding
	{
		/// <summary>
		/// Replaces the content with the bytes of <paramref name="input"/>.
		/// </summary>
		void Write(Stream input);
	}
}
