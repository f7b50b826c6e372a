/*
 * Builds load instructions for parameter values and resolves an instruction class to its
 * instruction code. A parameter value is matched by its runtime type to a load instruction, which
 * is then marked as command data. A code is found by matching the class name to an InstructionCode
 * member name, after the class is checked for an OpcodeAttribute. That attribute is cached per
 * type under a lock.
 */
using SOLDATRA.DataTypes;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLDATRA.Interop
{
	public static class InstructionFactory
	{
		private readonly static Object _syncroot = new Object();
		/// <summary>
		/// Maps each InstructionCode member's name to that member; filled once by the static
		/// constructor.
		/// </summary>
		private static Dictionary<string, InstructionCode> _codemap = new Dictionary<string, InstructionCode>();
		/// <summary>
		/// Caches the first OpcodeAttribute of each type, with its InstructionType set to that
		/// type.
		/// </summary>
		private static Dictionary<Type, OpcodeAttribute> _attributes = new Dictionary<Type, OpcodeAttribute>();

		static InstructionFactory()
		{
			foreach (var code in Enum.GetValues(typeof(InstructionCode)).OfType<InstructionCode>()) _codemap[code.ToString()] = code;
		}

		public static Interfaces.IParameterInfo CreateParameterInfo(string name, object value)
		{
			return new SOLDATRA.Language.SQLParameterInfo(name, CreateParameterLoadInstruction(value));
		}
		/// <summary>
		/// Case order matters: MemoryStream comes before Stream, so it loads its whole contents via
		/// ToArray, while other streams are read from their current position. A bool loads as Int32
		/// 1 or 0. An enum member with value 3 loads as Int32 3.
		/// </summary>
		public static Instruction CreateParameterLoadInstruction(object value)
		{
			// value types supported by engine
			var load = value switch
			{
				null => (LoadInstruction)new LoadNull(),
				DBNull _ => (LoadInstruction)new LoadNull(),
				int cast => (LoadInstruction)new LoadInt32(cast),
				long cast => (LoadInstruction)new LoadInt64(cast),
				string cast => (LoadInstruction)new LoadString(cast),
				bool cast => (LoadInstruction)new LoadInt32(cast ? 1 : 0),
				byte[] cast => (LoadInstruction)new LoadBinary(cast),
				MemoryStream cast => (LoadInstruction)new LoadBinary(cast.ToArray()),
				Stream stream => new Func<LoadInstruction>(() =>
				{
					using (var buffer = new MemoryStream())
					{
						// Reads the caller's stream to its end without disposing it.
						stream.CopyTo(buffer);
						return new LoadBinary(buffer.ToArray());
					}
				})(),
				double cast => (LoadInstruction)new LoadFloat(cast),
				DateTime cast => (LoadInstruction)new LoadDateTime(cast),

				// temporary measure to support use of enum-type parameter values
				_ when value.GetType().IsEnum => (LoadInstruction)new LoadInt32((int)Convert.ChangeType(value, typeof(int))),

				// abort when supplied value cannot be encoded as an instruction
				_ => throw new NotSupportedException($"E2145-08: SQL: unable to load value of type [{value.GetType().Name}].")
			};
			// Every value type handled above ends up marked as command data.
			load.IsCommandData = true;
			return load;
		}

		public static InstructionCode GetInstructionCode(Type instype, out OpcodeAttribute attribute)
		{
			// The lock guards the attribute cache, since Dictionary alone is not safe for
			// concurrent writes.
			lock (_syncroot)
			{
				// only one attribute supported, by current design, for all supported instructions
				if (!_attributes.TryGetValue(instype, out attribute) && (null != (attribute = instype.GetCustomAttributes(false).OfType<OpcodeAttribute>().FirstOrDefault())))
				{
					// The cached attribute object is kept, so InstructionType set here holds for
					// later lookups of the same type.
					attribute.InstructionType = instype;
					_attributes.Add(instype, attribute);
				}
				// Null here means neither the cache nor reflection produced an attribute.
				if (null == attribute) throw new ArgumentException($"E2446-07: type [{instype}] has no [{nameof(OpcodeAttribute)}].");

				// all supported instruction codes must have an explicit mapping
				if (!_codemap.ContainsKey(instype.Name)) throw new ArgumentException($"E2446-08: type [{instype}] has no associated instruction code.");

				// For example, a class named LoadNull maps to the InstructionCode member of that
				// name, if one exists.
				return _codemap[instype.Name];
			}
		}
		public static InstructionCode GetInstructionCode(Type instype)
		{
			return GetInstructionCode(instype, out var _);
		}
	}
}
