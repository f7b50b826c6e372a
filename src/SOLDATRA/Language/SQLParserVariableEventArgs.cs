/*
 * Carries a variable name to EnvironmentVariableRequested handlers, which set Value as the answer.
 */
using System;

namespace SOLDATRA.Language
{
	public class SQLParserVariableEventArgs : EventArgs
	{
		public string VariableName { get; private set; }
		public object Value { get; set; }
		internal SQLParserVariableEventArgs(string varname)
		{
			VariableName = varname;
		}
	}
}
