/*
 * Creates data type instances either by type name or by type identifier, using two lookup tables
 * built once from a fixed list of types. The static constructor creates each listed type to read
 * its identifier, so each listed type needs a parameterless constructor. Each Create call returns
 * a new instance, while BIT and INT each hold one shared instance.
 */
using Common;
using SOLDATRA.DataTypes;
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.DataTypes.Network;
using SOLDATRA.Exceptions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Collections.Generic;

namespace SOLDATRA.Factory
{
	static class DataTypeFactory
	{
		/// <summary>
		/// Keys are class names exactly as declared, so upper-cased lookups in Create reach only
		/// names written all in upper case; TEXT_NetworkBlob, for example, becomes TEXT_NETWORKBLOB
		/// and finds no entry.
		/// </summary>
		private readonly static Dictionary<string, Type> _mapname = new Dictionary<string, Type>();
		/// <summary>
		/// Keyed by each instance's TypeID; if two listed types report the same identifier, the
		/// later one in the list wins.
		/// </summary>
		private readonly static Dictionary<DataTypeIdentifier, Type> _mapid = new Dictionary<DataTypeIdentifier, Type>();

		public static LogicalSchema.IDataType BIT { get; } = new SOLDATRA.DataTypes.BIT();
		public static LogicalSchema.IDataType INT { get; } = new SOLDATRA.DataTypes.INT();

		static DataTypeFactory()
		{
			foreach (var type in
			new Type[] {
				typeof(SOLDATRA.DataTypes.INT),
				typeof(SOLDATRA.DataTypes.DATETIME),
				typeof(SOLDATRA.DataTypes.DATETIME2),
				typeof(SOLDATRA.DataTypes.VARCHAR),
				typeof(SOLDATRA.DataTypes.BINARY),
				typeof(SOLDATRA.DataTypes.VARBINARY),
				typeof(SOLDATRA.DataTypes.BIGINT),
				typeof(SOLDATRA.DataTypes.IMAGE),
				typeof(SOLDATRA.DataTypes.TEXT),
				typeof(SOLDATRA.DataTypes.BIT),
				typeof(SOLDATRA.DataTypes.NVARCHAR),
				typeof(SOLDATRA.DataTypes.FLOAT),
				typeof(SOLDATRA.DataTypes.Network.TEXT_NetworkBlob),
				typeof(SOLDATRA.DataTypes.Network.IMAGE_NetworkBlob),
				typeof(SOLDATRA.DataTypes.Network.NullDataType),
			})
			{
				var instance = (DataType)Activator.CreateInstance(type);
				_mapname[type.Name] = type;
				_mapid[instance.TypeID] = type;
			}
		}

		public static DataType Create(string typename)
		{
			// A null typename throws here, before any lookup.
			var name = typename.ToUpper();
			// "datetime" therefore yields a DATETIME2 instance, although DATETIME itself is
			// registered.
			if ("DATETIME" == name) name = "DATETIME2";

			Type type;
			if (false == _mapname.TryGetValue(name, out type))
			{
				throw new APIStatusException(DB_STATUS.E_TYPE_NAME_UNDEFINED, $"E4195-02: unsupported datatype {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}, no corresponding built-in type found.");
			}

			var output = (DataType)Activator.CreateInstance(type);
			return output;
		}

		public static DataType Create(DataTypeIdentifier dbtypeid)
		{
			DataType output;

			// Undefined is handled before the table lookup and gets an UndefinedDataType, which is
			// not in the list.
			if (dbtypeid == DataTypeIdentifier.Undefined)
			{
				output = new UndefinedDataType();
			}
			else
			{
				Type type;
				if (false == _mapid.TryGetValue(dbtypeid, out type))
				{
					throw new APIStatusException(DB_STATUS.E_TYPE_UNDEFINED, $"E4195-03: unsupported datatype {dbtypeid.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}, no corresponding built-in type found.");
				}

				output = (DataType)Activator.CreateInstance(type);
			}

			return output;
		}
	}
}
