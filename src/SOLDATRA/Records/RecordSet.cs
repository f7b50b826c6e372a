  /*
   * An append-only, read-only list of rows that share one record layout. Rows enter only through
   * the internal AddRecord, which wraps each value array in a Record. Readers index or enumerate
   * the rows in insertion order.
   */
  using System.Collections.Generic;

  using Common;

  using SOLDATRA.Exceptions;
  using SOLDATRA.LogicalSchema;
  using SOLDATRA.Tokens;

  namespace SOLDATRA.Records
  {
      public class RecordSet : IReadOnlyList<Record>
      {
          List<Record> _records = new List<Record>();

          /// <summary>
          /// The count comes from the layout, not from any row's array, so it is available even
          /// when the set is empty.
          /// </summary>
          public int FieldCount { get { return this.Layout.Fields.Length; } }

          public Record this[int index]
          {
              get { return this._records[index]; }
          }

          public int Count { get { return this._records.Count; } }

          public IRecordLayout Layout { get; }

          internal RecordSet(IRecordLayout layout)
          {
              this.Layout = layout;
          }

          internal void AddRecord(object[] record)
          {
              this._records.Add(new Record(this, record));
          }

          public IEnumerator<Record> GetEnumerator()
          {
              return this._records.GetEnumerator();
          }

          System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
          {
              return this._records.GetEnumerator();
          }
      }
  }
