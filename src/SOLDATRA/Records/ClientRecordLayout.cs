  using System;
  using System.Linq;
  using System.Text;
  using SOLDATRA.LogicalSchema;
  using SOLDATRA.PhysicalSchema;

  namespace SOLDATRA.Records
  {
      // Layout does not have a fixed size, since it can have variable length records
      public class ClientRecordLayout : IRecordLayout
      {
          /// <summary>
          /// Serialized layout header, decoded on first access to Fields.
          /// </summary>
          readonly byte[] _hdata;
          readonly Lazy<IRecordField[]> _fields;

          public int ID { get; set; }

          public IRecordField[] Fields { get { return this._fields.Value; } }

          public int FieldCount { get { return this.Fields.Length; } }
          public int BitmapSize { get { return this.GetBitmapSize(this.FieldCount); } }


          protected ClientRecordLayout()
          {
              // Lazy defers deserializing the header until Fields is read; subclasses override
              // ValidateFields to supply fields directly.
              this._fields = new Lazy<IRecordField[]>(ValidateFields);
          }

          public ClientRecordLayout(byte[] hdata)
              : this()
          {
              this._hdata = hdata;
          }

          // Layout doesn't have a size since it's just a schema definition and the same block for multiple records
          public static IRecordLayout FromHeader(byte[] hdata)
          {
              return new ClientRecordLayout(hdata);
          }

          public string ToDebugString()
          {
              StringBuilder outs = new StringBuilder();

              foreach (IRecordField f in this.Fields)
              {
                  outs.AppendFormat("    {0,-20} {1,-20} {2}", f.Name, f.DataType.TypeName, f.Length);
                  outs.AppendLine();
              }

              return outs.ToString();
          }

          #region Metadata accessors

          protected virtual IRecordField[] ValidateFields()
          {
              return new RecordLayoutReader().Deserialize(this._hdata).ToArray();
          }

          #endregion


          #region Bitmap accessors
          /// <summary>
          /// Four bytes per 31 fields, with one extension bit per word. Example: 31 fields give 8
          /// bytes, 30 give 4.
          /// </summary>
          int GetBitmapSize(int count)
          {
              // see comments in RecordLayoutSerializer!
              return ((count + 31) / 31) << 2;
          }

          /// <summary>
          /// Returns false for any index past FieldCount instead of reading the bitmap.
          /// </summary>
          public bool GetBitmapBit(byte[] bmp, int j)
          {
              /* Each entry in the record/leaf bitmap gets 31 bits, followed by an extension bit.  Except
                 in overflow situations, the extension bit is always a zero (ie., 'false').

                 Bits are in little-endian order within each byte of the bitmap.
              */

              bool r = false;
              if (j < this.FieldCount)
              {
                  int qp = (j / 31);
                  int rp = (j % 31);
                  // Example: j = 40 gives qp 1 and rp 9, so byte 4 + 1 = 5 and bit 1.
                  int xj = (4 * qp) + (rp >> 3); // "x" for extended
                  rp &= 7;
                  r = 0 != (bmp[xj] & (1 << rp));
              }
              return r;
          }
          #endregion
      }
  }
