  /*
   * Holds one row's values in the array passed in and reads them by position.
   */
  namespace SOLDATRA.Records
  {
      public class Record
      {
          private object[] _data;

          public object this[int index] { get { return this._data[index]; } }

          public Record(RecordSet set, object[] data)
          {
              this._data = data;
          }
      }
  }
