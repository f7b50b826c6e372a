  /*
   * A record field built from a data type, a zero-based field index and an optional name; its
   * Length is the data type's fixed-part length.
   */
  using SOLDATRA.DataTypes.Abstract;
  using SOLDATRA.LogicalSchema;

  namespace SOLDATRA.Records
  {
      internal class ClientRecordField : IRecordField
      {
          public string Name { get; private set; }
          public int Length { get { return this.DataType.FixedPartLength; } }

          public int FieldIndex { get; private set; }


          #region IRecordField implementation
          public IDataType DataType { get; }
          #endregion


          public ClientRecordField(int index, DataType dt, string name = null)
          {
              // A null name is stored as "(unnamed)", so Name is never null.
              this.Name = name ?? "(unnamed)";
              this.DataType = dt;
              this.FieldIndex = index;
          }
      }
  }
