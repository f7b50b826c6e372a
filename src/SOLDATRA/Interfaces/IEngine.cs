using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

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
