/*
 * Defines one table: columns are numbered from 1 in the order added, the primary key gets index 0
 * and unique keys 1, 2, … in the order added, and foreign keys are dropped. Validate, skipped
 * entirely for ALTER, derives a primary key from a single inline PRIMARY KEY column when none was
 * declared, validates the keys and allows at most one identity column. Column lookups stay inside
 * the table, table lookups go to the context Validate recorded, and the reparseable text lists
 * columns then keys in Indexes order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Language.Constraints;
using SOLDATRA.Language.Queries;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.Abstract;
using Common;

namespace SOLDATRA.Language.Schemas
{
    internal class Table : SchemaElement, ITableDefinition, ISQLColumnResolutionContext
    {
        private List<UniqueKeyConstraint> _uniquekeys = new List<UniqueKeyConstraint>();
        private PrimaryKeyConstraint _primarykey;

        private Dictionary<string, ColumnDefinition>
          _columnmap = new Dictionary<string, ColumnDefinition>();

        private List<ColumnDefinition>
          _columnlist = new List<ColumnDefinition>();

        private ISQLResolutionContext _parentnc;

        public string QualifiedName
        { 
            get 
            {
                // A table outside any schema still gets a two-part name, with the placeholder text
                // as its schema part.
                var sn = this.Schema == null ? "(noschema)" : Schema.Name;
                return sn.SQLIDQuote() + '.' + this.Name.SQLIDQuote(); 
            }
        }

        public IQualifiedName
          TableName { get; private set; }

        public IReadOnlyList<ColumnDefinition>
          Columns { get { return _columnlist; } }

        public IConstraint
          PrimaryKey { get { return _primarykey; } }

        public IEnumerable<UniqueKeyConstraint>
          UniqueKeys { get { return _uniquekeys; } }

        public IEnumerable<IConstraint> Indexes
        {
            get
            {
                // The primary key comes first, then the unique keys, matching the numbers IndexOf
                // returns.
                if (PrimaryKey != null) { yield return PrimaryKey; }

                foreach (var k in UniqueKeys)
                 { yield return k; }
            }
        }

        public bool
          HasIdentity { get { return Columns.Any(c => c.IsIdentity); } }

        public bool
          HasImageData { get { return Columns.Any(c => c.BucketDataType.IsImage); } }

        public int
          IdentityColumnID 
          {
              get 
              {
                  // Gives the 1-based ColumnId of the first identity column, or -1 when there is
                  // none; Validate rejects more than one.
                  var col = Columns.Where(c => c.IsIdentity).FirstOrDefault();
                  return col == null ? -1 : col.ColumnId;
              }
          }

        public bool ForAlter { get; set; }

        public Table(IQualifiedName tablename, int id = -1)
          : base(tablename.TableName)
        {
            // Overrides the -1 set by the base constructor; a preset ID must then match the number
            // the schema passes to AddToSchema.
            this.ID = id;
            this.TableName = tablename;
        }

        public override string ToString()
       { return QualifiedName; }

        public void AddColumn(ColumnDefinition column)
        {
            if (_columnmap.ContainsKey(column.Name))
             { throw new Exception("E4215-10: column " + column.Name.SQLIDQuote() + " already exists in table " + Name.SQLIDQuote() + "."); }

            column.Table = this;
            // Ids are 1-based and follow insertion order: the third column added gets 3.
            column.ColumnId = Columns.Count + 1;

            _columnmap[column.Name] = column;
            _columnlist.Add(column);
        }

        public void AddConstraint(Constraint constraint)
        {
            if (constraint is PrimaryKeyConstraint)
            {
                if (_primarykey != null) { throw new Exception("SQL016: primary key is already defined."); }
                // The primary key is always index 0, whichever order constraints arrive in.
                constraint.AddToTable(this, 0);
                _primarykey = (PrimaryKeyConstraint)constraint;
            }
            else if (constraint is UniqueKeyConstraint)
            {
                constraint.AddToTable(this, _uniquekeys.Count + 1);
                _uniquekeys.Add((UniqueKeyConstraint)constraint);
            }
            else if (constraint is ForeignKeyConstraint)
            {
                // Foreign keys are neither stored nor checked; the warning appears only when the
                // unsupported-warnings trace is on.
                if (ClassTrace.IsTraceEnabled(typeof(UnsupportedWarningsTraceFlag)))
                 { Common.Log.Warning("SQL W2033-03: constraint [{0}] not supported, ignored.", constraint); }
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public IColumnDefinition GetColumn(object argument)
        {
            string name;

            if (argument is string)
             { name = (string)argument; }
            else if (argument is IColumnName)
             { name = ((IColumnName)argument).Name; }
            else
             { throw new ArgumentException(); }

            ColumnDefinition col;
            // An unknown name gives null here, unlike the exception-throwing lookups in the
            // schema.
            _columnmap.TryGetValue(name, out col);

            return col;
        }

        public IEnumerable<IColumnDefinition> GetColumns(IEnumerable<object> names)
       {
            return names.Select(n => GetColumn(n));
       }

        public int IndexOf(object c)
        {
            // For a unique key the result is the number given in AddConstraint, its list position
            // plus one; a key not in this table gives -1.
            if (c == this.PrimaryKey)
              { return 0; }
            else
              { var i = _uniquekeys.IndexOf((UniqueKeyConstraint)c); return i < 0 ? i : i + 1; }
        }

        IEnumerable<IColumnDefinition> ITableDefinition.Columns
        { get { return this.Columns; } }

        public override void Validate(ISQLResolutionContext nc)
        {
            _parentnc = nc;

            // ALTER tables skip every check below, including the primary-key requirement.
            if (ForAlter == true) { return; }   //less validation(s) needed for ALTER operations

            // Runs only when no table-level key was added; because the derived key is stored, a
            // second Validate (the schema calls it when adding the table and again in its own
            // Validate) skips this block.
            if (_primarykey == null)
            {
                var cols = _columnlist.Where(c => c.IsInlinePrimaryKey);
                var count = cols.Count();
                if (count == 0) { throw new PrimaryKeyRequiredException(this); }
                if (count > 1) { throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E5135-09: multiple PRIMARY KEY inline definitions.", null); }

                var col = cols.First();

                // The derived key is named after the table, so table `t` gets `t_InlinePK`, and
                // lists just the one inline column.
                _primarykey = new PrimaryKeyConstraint(Name + "_InlinePK");
                _primarykey.AddObject(new ColumnName(col.Name));
            }

            // Keys are validated against the caller's context, primary key first.
            foreach (var i in Indexes.OfType<ISQLResolutionElement>())
             { i.Validate(nc); }

            if (_columnlist.Where(c => c.IsIdentity).Count() > 1)
             { throw new SchemaException(DB_STATUS.E_BAD_SCHEMA, "E4215-09: only one IDENTITY column is allowed per table."); }
        }

        public ITableDefinition GetTable(object tablename)
        {
            return _parentnc.GetTable(tablename);
        }

        IColumn ISQLColumnResolutionContext.GetColumn(object columnname)
        {
            return GetColumn(columnname);
        }

        public void AddObject(object argument)
        {
            if (argument is ColumnDefinition)
            { AddColumn((ColumnDefinition)argument); }
            else if (argument is Constraint)
            { AddConstraint((Constraint)argument); }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Writes the table as the catalog text takes it back: its number and qualified name, the
        /// columns, then the primary key and unique keys.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write("CREATE TABLE " + (ID < 0 ? "" : ID + " ") + (Schema == null ? Name.SQLIDQuote() : QualifiedName));
            sb.AppendLine();
            sb.Write("(");
            sb.Indent();
            sb.AppendLine();

            foreach (var c in this.Columns)
            {
                // Names are padded to 30 characters so the types line up; a longer name simply
                // pushes its type further right.
                sb.Write(c.Name.PadRight(30));
                sb.Write(" ");
                sb.Write(c.BucketDataType);
                if (c.IsIdentity) sb.Write(" identity");
                sb.Write(c.IsNullable ? " null" : " not null");
                // Every column but the last gets a comma, and the last one too when constraints
                // follow, so two columns and a primary key give `a …,`, `b …,`, then the
                // CONSTRAINT line.
                if (c != Columns.Last() || Indexes.Any()) sb.Write(",");
                sb.AppendLine();
            }

            foreach (var k in Indexes.OfType<Constraint>())
            {
                // Descending key columns get DESC; ascending ones carry no order keyword.
                sb.Write("CONSTRAINT " + k.Name.SQLIDQuote() + (k == PrimaryKey ? " PRIMARY KEY (" : " UNIQUE (")
                  + k.Columns.Select(n => n.Name.SQLIDQuote() + (n.Order == SortOrder.Descending ? " DESC" : "")).ToSeparatorList(", ") + ")");
                if (k != Indexes.Last()) sb.Write(",");
                sb.AppendLine();
            }

            sb.Unindent();
            sb.Write(")");
        }
    }
}
