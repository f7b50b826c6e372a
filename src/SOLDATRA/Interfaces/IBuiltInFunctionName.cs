using System;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// A token that names a built-in function; aggregates name the type that implements them.
	/// </summary>
	public interface IBuiltInFunctionName
	{
		bool IsAggregate { get; }
		System.Type AggregateType { get; }
	}
}
