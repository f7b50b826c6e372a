using System.Threading.Tasks;

namespace Common
{
	/// <summary>A multiplex stream source that also reads without blocking.</summary>
	public interface IMultiplexStreamSourceAsync
	{
		/// <summary>Reads at most count bytes from position; 0 at the end of the content.</summary>
		Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count);
	}
}
