/*
 * Maps operator classes to operator identifiers by reflection. For each identifier it looks for a
 * type in the Operator type's assembly, named after that identifier. Identifiers with no such type
 * are logged as warnings and left out, so GetIdentifier throws for them and GetAllOperators skips
 * them.
 */
using Common;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Collections.Generic;

namespace SOLDATRA.Factory
{
	public static class OperatorFactory
	{
		private static Dictionary<Type, OperatorIdentifier> _map = new Dictionary<Type, PhysicalSchema.OperatorIdentifier>();
		static OperatorFactory()
		{
			foreach (var opid in (OperatorIdentifier[])Enum.GetValues(typeof(OperatorIdentifier)))
			{
				// For an identifier named Add, the name sought is the Operator namespace followed
				// by ".Operators.AddOperator".
				var name = typeof(Operator).Namespace + ".Operators." + opid.ToString() + "Operator";
				try
				{
					Type type;
					if (null == (type = typeof(Operator).Assembly.GetType(name)))
					{
						throw new ArgumentException($"E4238-03: type {name.SQLIDQuote()} not found.");
					}
					// Add throws on a duplicate key; the catch below logs that too instead of
					// failing the static constructor.
					_map.Add(type, opid);
				}
				catch (Exception cause)
				{
					Common.Log.CreateWarning()
						.WithHeader($"E4196-15: operator factory error [{cause.GetType().Name}]: {cause.Message}")
						.WithExceptionData(cause)
						.Submit();
				}
			}

		}

		public static OperatorIdentifier GetIdentifier(Type type)
		{
			OperatorIdentifier output;
			if (false == _map.TryGetValue(type, out output)) throw new NotSupportedException($"E4196-17: missing operator identifier for [{type.FullName}].");
			return output;
		}

		public static IEnumerable<SOLDATRA.LogicalSchema.Operator> GetAllOperators()
		{
			// Each enumeration creates new instances through parameterless constructors, in
			// dictionary order.
			foreach (var type in _map.Keys)
				yield return (SOLDATRA.LogicalSchema.Operator)Activator.CreateInstance(type);
		}
	}
}
