using System.IO;
using System.Text;
using Common;
using SOLDATRA.Extensions;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.JIT
{
	/// <summary>
	/// Writes a schema object for the library to keep in its catalog: the kind (1 schema, 2 table,
	/// 3 procedure), the schema ID, the object's ID and the object's SQL text, which the library
	/// hands back as schema text to be parsed again; for a procedure, then its compiled code.
	/// </summary>
	internal class SchemaDataWriter
	{
		private readonly Stream _stream;

		public SchemaDataWriter(Stream stream)
		{
			_stream = stream;
		}

		public static byte[] WriteToArray(IProcedure procedure)
		{
			using (var stream = new MemoryStream())
			{
				new SchemaDataWriter(stream).Write(procedure);
				// The procedure's compiled code follows its text: the library keeps it and runs it
				// on EXECUTE (the code GetProcedureCodelet gives).
				stream.WriteVarBuffer(procedure.GetByteCode());
				return stream.ToArray();
			}
		}

		public void Write(ISchema schema)
		{
			WriteEntry(1, schema.ID, schema.ID, "CREATE SCHEMA " + schema.ID + " " + schema.Name);
		}

		public void Write(ITableDefinition table)
		{
			WriteEntry(2, table.Schema?.ID ?? -1, table.ID, ToSQL(table));
		}

		public void Write(IProcedure procedure)
		{
			var element = procedure as ISchemaElement;
			WriteEntry(3, element?.Schema?.ID ?? -1, element?.ID ?? -1, procedure.SQLText ?? ToSQL(procedure));
		}

		private static string ToSQL(object argument)
		{
			return argument is ISQLRewriteElement e ? e.ToSQL() : argument.ToString();
		}

		private void WriteEntry(int kind, int schemaid, int objectid, string sql)
		{
			_stream.WriteVarInteger(kind);
			_stream.WriteVarInteger(schemaid);
			_stream.WriteVarInteger(objectid);
			_stream.WriteVarBuffer(Encoding.UTF8.GetBytes(sql));
		}
	}
}
