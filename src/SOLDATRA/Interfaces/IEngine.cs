using SOLDATRA.Interfaces;
using SOLDATRA.Parser;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: IEngine.
	/// </summary>
	public interface IEngine
	{
		bool Verbose { get; set; }
		string FilesDirectory { get; set; }
		string CatalogName { get; set; }
		bool IsOpen { get; }
		ISQLCompiler Parser { get; }
		void Open();
		void Close();
		IDataEngineResult Execute( object argument, EngineExecuteOptions options = null);
	}
}
