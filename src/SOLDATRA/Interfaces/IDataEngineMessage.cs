using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IDataEngineMessage.
	/// </summary>
	public interface IDataEngineMessage
	{
		EngineMessageKind Kind { get; set; }
		string Text { get; set; }
	}
}
