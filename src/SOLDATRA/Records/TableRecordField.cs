  /*
   * A record field whose name and data type come from a table column, a procedure parameter or an
   * explicit data type, depending on the constructor used. Offset starts at -1 in every
   * constructor and is assigned later by the code that lays out the record.
   */
  using SOLDATRA.Language;
  using SOLDATRA.LogicalSchema;

  namespace SOLDATRA.Records
  {
      internal class TableRecordField : IRecordField, ITableRecordField, IProcedureParameterField
      {
          #region Constructors

          public TableRecordField(int index, IColumnDefinition column)
          {
              this.FieldIndex = index;
              this.Column = column;
              this.Offset = -1;
          }
          public TableRecordField(int index, IParameter param)
          {
              this.Parameter = param;
              this.FieldIndex = index;
              this.Offset = -1; // set when leaf is opened
          }

          public TableRecordField(int index, SOLDATRA.DataTypes.Abstract.DataType dt)
          {
              this.FieldIndex = index;
              this._explicitdt = dt;
              this.Offset = -1; // set when leaf is opened
          }
          #endregion


          #region Properties
          private SOLDATRA.DataTypes.Abstract.DataType _explicitdt;
          public int FieldIndex { get; set; }
          public IColumnDefinition Column { get; private set; }
          public IParameter Parameter { get; private set; }
          public int Offset { get; set; }
          /// <summary>
          /// A null data type yields length 0 instead of throwing.
          /// </summary>
          public int Length { get { return this.DataType == null ? 0 : this.DataType.FixedPartLength; } }
          /// <summary>
          /// With neither a column nor a parameter, the name falls back to "#" plus the field
          /// index, so field 3 becomes "#3".
          /// </summary>
          public string Name
          {
              get
              {
                  if (null != this.Column)
                      return this.Column.Name;
                  else if (null != this.Parameter)
                      return this.Parameter.Name;
                  else
                      return "#" + this.FieldIndex.ToString();
              }
          }
          /// <summary>
          /// Column takes precedence over parameter, and parameter over the explicit type. Only the
          /// DataType constructor leaves both column and parameter null, so only it reaches
          /// _explicitdt.
          /// </summary>
          public IDataType DataType
          {
              get
              {
                  if (null != this.Column)
                      return this.Column.DataType;
                  else if (null != this.Parameter)
                      return this.Parameter.DataType;
                  else
                      return this._explicitdt;
              }
          }
          #endregion
      }
  }
