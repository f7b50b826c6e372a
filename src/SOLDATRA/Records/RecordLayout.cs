  using System;
  using System.Collections.Generic;
  using System.Linq;
  using SOLDATRA.Language;
  using SOLDATRA.LogicalSchema;

  namespace SOLDATRA.Records
  {
      // Layout does not have a fixed size, since it can have variable length records
      internal class RecordLayout : ClientRecordLayout
      {
          /// <summary>
          /// Non-nullable fields come first, then nullable ones, and FieldIndex follows that order
          /// rather than the column order.
          /// </summary>
          readonly TableRecordField[] _fields;

          public string Name { get; private set; }
          /// <summary>
          /// Covers only the padded non-nullable fields; nullable fields have no offset here.
          /// </summary>
          public int FixedLength { get { return this._nextoffset; } }


          // For PROCEDURE PARAMATERS ONLY: index into Fields for the first nullable parameter
          // All non-null parameters must precede any nullable parameters
          public int FirstNullable { get; private set; }


          public bool IsLeafRecord { get; set; }

          int _nextoffset = 0;


          private RecordLayout(string name)
          {
              this.ID = -1;
              this.Name = name;
              this.FirstNullable = -1;
          }

          public RecordLayout(string name, IEnumerable<IColumnDefinition> columns)
              : this(name)
          {
              List<TableRecordField> fieldlist = new List<TableRecordField>();

              // Non-nullable columns get fixed offsets, each padded to 4 bytes.
              foreach (IColumnDefinition c in columns.Where(c => !c.IsNullable))
              {
                  TableRecordField f = new TableRecordField(fieldlist.Count, c);
                  f.Offset = this._nextoffset;
                  this._nextoffset += PadField(f.Length);
                  fieldlist.Add(f);
              }

              // Nullable columns keep Offset -1; FirstNullable stays -1 if there are none.
              foreach (IColumnDefinition c in columns.Where(c => c.IsNullable))
              {
                  if (this.FirstNullable < 0)
                  {
                      this.FirstNullable = fieldlist.Count;
                  }
                  TableRecordField f = new TableRecordField(fieldlist.Count, c);
                  // offsets won't be supplied until an entire leaf page (or chain of pages) is offset/size computed
                  fieldlist.Add(f);
              }

              this._fields = fieldlist.ToArray();
          }

          public RecordLayout(string name, IEnumerable<IParameter> parameters)
              : this(name)
          {
              List<TableRecordField> fieldlist = new List<TableRecordField>();

              // Every parameter gets a fixed offset, regardless of nullability.
              foreach (IParameter p in parameters)
              {
                  TableRecordField f = new TableRecordField(fieldlist.Count, p);
                  f.Offset = this._nextoffset;
                  this._nextoffset += PadField(f.Length);
                  fieldlist.Add(f);
              }

              this._fields = fieldlist.ToArray();
          }

          #region Metadata accessors

          protected override IRecordField[] ValidateFields()
          {
              return this._fields;
          }

          #endregion


          #region Utilities
          /// <summary>
          /// Rounds up to a multiple of 4. Example: 5 becomes 8, 8 stays 8, 0 stays 0.
          /// </summary>
          int PadField(int p)
          {
              return (p + 3) & ~3; // intel 4-byte alignment boundary
          }
          #endregion
      }
  }
