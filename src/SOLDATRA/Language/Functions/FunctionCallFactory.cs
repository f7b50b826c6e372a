using SOLDATRA.Exceptions;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Functions
{
	/// <summary>
	/// Creates the call node of a built-in function or of a built-in variable (@@NAME), which is
	/// a call of the function NAME without arguments.
	/// </summary>
	internal static class FunctionCallFactory
	{
		public static FunctionCall CreateFunctionCall(FunctionIdentifier id, ValueList parameters)
		{
			if (id == FunctionIdentifier.Undefined) throw new UndefinedFunctionNameException(id.ToString());
			return new FunctionCall(id, parameters);
		}

		public static FunctionCall CreateBuiltInVariableCall(BuiltInVariable variable)
		{
			var name = variable.Value.TrimStart('@');
			var id = Syntax.QualifiedNameSyntax.ParseFunctionName(name);
			if (id == FunctionIdentifier.Undefined) throw new UndefinedFunctionNameException(variable.Value);
			return new FunctionCall(id, new ValueList());
		}
	}
}
