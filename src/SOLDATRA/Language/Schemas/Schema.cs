/*
 * Keeps tables, procedures and any other named objects in one map and numbers them as they are
 * added. Tables are validated against this schema on arrival and numbered from one sequence,
 * procedures from another, and other objects are stored with only a warning. Table lookups naming
 * another schema go to the parent context that Validate records, so they depend on Validate having
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries;
using SOLDATRA.Factory;
using Common;

namespace SOLDATRA.Language.Schemas
{
    /// <summary>
    /// Holds a schema's tables and procedures in one name-keyed map, and resolves table and
    /// procedure names for its elements during validation.
    /// </summary>
    internal class Schema : ISchema, ISQLTableResolutionContext, ISQLProcedureResolutionContext
    {
        /// <summary>
        /// Tables and procedures share this map, so a table and a procedure cannot have the same
        /// name; keys compare with the default ordinal, case-sensitive string comparer.
        /// </summary>
        private Dictionary<string, Bucket> _namedobjects = new Dictionary<string, Bucket>();

        private string _name;
        private int _tablesequence;
        private int _proceduresequence;

        private ISQLResolutionContext _parentnc;

        public int
          ID { get; private set; }

        public IEnumerable<ITableDefinition> Tables
        { get { return _namedobjects.Values.OfType<ITableDefinition>(); } }

        public IEnumerable<IProcedure> Procedures
        { get { return _namedobjects.Values.OfType<IProcedure>(); } }

        public string Name
        {
              // An unset name reads as the fixed default text; the setter accepts only one
              // non-null value, so a null passed to the constructor leaves the name settable once
              // later.
              get { return _name ?? "DefaultSchemaName"; }
            set
            {
                if (_name != null) { throw new ParserStatusException(DB_STATUS.E_SCHEMA_NAME_ALREADY_SET, "schema name was already set."); }

                _name = value;
            }
        }

        public Schema(string name, int id = -1)
        {
            this.Name = name;
            this.ID = id;
        }

        public void AddObject(object argument)
        {
            var namedobject = argument as NamedObject;

            if (namedobject != null)
             { AddNamedObject(namedobject); }
            else
              { throw new ArgumentException("E4411-18: object [" + argument + "] not accepted."); }
        }

      IEnumerable<ITableDefinition> ISchema.Tables { get { return this.Tables; } }

        /// <summary>
        /// A schema whose ID is still negative takes the first id given; afterwards only that same
        /// id is accepted again.
        /// </summary>
        public void AddToCatalog(ICatalog catalog, int id)
        {
            if (id < 0)
             { throw new ArgumentException(); }

            if (this.ID < 0)
             { this.ID = id; }
            else if (id != this.ID)
             { throw new InvalidOperationException("E4218-03: schema number already assigned."); }
        }

        public void Validate(ISQLResolutionContext nc)
        {
            _parentnc = nc;

            foreach (var n in _namedobjects.Values)
             { ((ISQLResolutionElement)n).Validate(this); }
        }

        public ITableDefinition GetTable(object argument)
        {
            IQualifiedName q;
            if (argument is IQualifiedName) { q = (IQualifiedName)argument; }
            else { throw new ArgumentException("E4802-13: qualified name argument required."); }

            // A null schema name or this schema's own name is looked up locally; a missing entry
            // or one that is not a table throws ObjectNotFoundException rather than falling back
            // to the parent.
            if (q.SchemaName == null || q.SchemaName == Name)
            {
                Bucket b;
                _namedobjects.TryGetValue(q.TableName, out b);

                var t = b as ITableDefinition;
                if (t != null)
                  { return t; }
                else
                  { throw new ObjectNotFoundException("E4802-12: table " + q + " was not found in schema [" + Name + "].", null); }
            }
            else
            {
                return _parentnc.GetTable(q);
            }
        }

        /// <summary>
        /// A procedure this schema holds, as EXECUTE in one of its procedures names it.
        /// </summary>
        public IProcedure GetProcedure(string procname)
        {
            Bucket b = null;
            // A null name skips the lookup, so it ends in the same not-found exception as an
            // unknown name or a non-procedure entry.
            if (procname != null) { _namedobjects.TryGetValue(procname, out b); }

            var p = b as IProcedure;
            if (p != null)
              { return p; }
            else
              { throw new ProcedureNotFoundException(DB_STATUS.E_PROCEDURE_NOT_FOUND, "E4802-14: procedure " + procname + " was not found in schema [" + Name + "]."); }
        }

        private void AddNamedObject(NamedObject argument)
        {
            var name = argument.Name;
            if (_namedobjects.ContainsKey(name))
             { throw new Exception("E2125-12: object " + name.Quote() + " already exists."); }

            _namedobjects[argument.Name] = (Bucket)(object)argument;

            if (argument is Table)
             { AddTable((Table)argument); }
            else if (argument is IProcedure)
             { ((ISchemaElement)argument).AddToSchema(this, _proceduresequence++); }
             else
             { Common.Log.Warning("W2125-13: schema named object [{0}] ignored.",argument); }
        }

        private void AddTable(Table table)
        {
            table.Validate(this);

            // A preset table ID must not be below the next free number; the sequence jumps to it
            // and AddToSchema receives it before the increment. With IDs -1, 5, -1 in order the
            // tables get 0, 5 and 6, and a later table preset to 3 would be rejected.
            if (table.ID >= 0)
            {
                if (table.ID < _tablesequence) 
                    { throw new SchemaException(DB_STATUS.E_INVALID_SCHEMA_IDENTIFIER, "invalid table number."); }

                _tablesequence = table.ID;
            }

            table.AddToSchema(this, _tablesequence++);
        }
    }
}
