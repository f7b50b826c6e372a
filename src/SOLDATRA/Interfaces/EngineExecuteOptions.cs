/*
 * Holds options for one engine execution: a connection object and a source file URI.
 */
using System;

namespace SOLDATRA.Interfaces
{
	public class EngineExecuteOptions
	{
		public object LogicalConnection;
		public String SourceFileURI;
	}
}
