namespace SOLDATRA.BlockDevices.Abstract
{
	/// <summary>
	/// A container state from which consolidation may start.
	/// </summary>
	public interface ICanConsolidate
	{
	}
}
