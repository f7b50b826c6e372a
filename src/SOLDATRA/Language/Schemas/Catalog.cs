/*
 * Keeps a catalog's schemas in insertion order along with a map keyed by name, and exposes the
 * tables and procedures of all schemas as flattened sequences. Schemas arrive through
 * ISQLContainer.AddObject, which accepts only schema objects and passes them to AddSchema.
 * AddSchema requires unique names and numeric IDs that never decrease. GetTable resolves an
 * unqualified name by searching every schema's tables. Validate stores the outer resolution
 * context, then validates each schema with the catalog as its context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Exceptions;
using Common;
using SOLDATRA.Factory;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Diagnostics;
using System.Linq.Expressions;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Schemas
{
	/// <summary>
	/// A database catalog.
	/// </summary>
	class Catalog : Bucket, ICatalog
	{
		private	ISQLResolutionContext							_parentrc;
		readonly List<ISchema>									_schemas = new List<ISchema>();
		readonly Dictionary<string, ISchema>					_map = new Dictionary<string, ISchema>();
		/// <summary>
		/// Next schema ID to hand out; an explicit ID raises it, and each added schema advances it
		/// by one.
		/// </summary>
		int														_schemasequence;

		/// <summary>
		/// Gets a collection of the database schemas.
		/// </summary>
		public IEnumerable<ISchema> Schemas
		{
			get { return _schemas; }
		}

		public IEnumerable<ITableDefinition> Tables
		{
			get { return _schemas.SelectMany((s) => s.Tables); }
		}
		public IEnumerable<IProcedure> Procedures
		{
			get { return _schemas.SelectMany((s) => s.Procedures); }
		}

		/// <summary>
		/// Initializes the catalog.
		/// </summary>
		public Catalog()
		{
		}
		void ISQLContainer.AddObject(object argument)
		{
			switch (argument)
			{
				case ISchema schema:
					AddSchema(schema);
					break;
				default:
					throw new ArgumentException("E4188-27: catalog expected schema object.");
			}
		}
		public ITableDefinition GetTable(object argument)
		{
			if (!(argument is IQualifiedName name))
				throw new ArgumentException("E2124-03: qualified argument required.");
			if (name.SchemaName == null)
			{
				// Deferred query, so Count and First each run the search over all schemas again.
				var cnt = Tables.Where((t) => t.MatchName(name.TableName));
				int n = cnt.Count();
				if (n == 0)
					throw new ObjectNotFoundException("E2124-04: table " + name.TableName.Quote() + " was not found.");
				if (n > 1)
					throw new ObjectNotFoundException("E2124-05: table name " + name.TableName.Quote() + " is ambigous.");
				return cnt.First();
			}
			else
				throw new NotImplementedException("E2124-06: TODO: schema qualifier unsupported.");
		}

		public override void Validate(ISQLResolutionContext nc)
		{
			_parentrc = nc;
			for (int i = 0; i < _schemas.Count; i++)
				((ISQLResolutionElement)_schemas[i]).Validate(this);
		}
		private void AddSchema(ISchema schema)
		{
			if (this._map.ContainsKey(schema.Name))
				throw new ObjectExistsException("schema " + schema.Name.SQLIDQuote() + " already exists.");
			// A non-negative ID must be at least the current sequence; a negative one takes the
			// next sequence value. Example: starting at 0, a schema with ID -1 gets 0, one with ID
			// 5 gets 5 and moves the sequence to 6, then ID 3 is rejected.
			if (0 <= schema.ID)
			{
				if (schema.ID < this._schemasequence)
					throw new SchemaException(DB_STATUS.E_INVALID_SCHEMA_IDENTIFIER, "invalid schema number.");
				this._schemasequence = schema.ID;
			}
			((ISQLCatalogElement)schema).AddToCatalog(this, this._schemasequence++);
			_schemas.Add(schema);
			_map.Add(schema.Name, schema);
		}
	}
}
