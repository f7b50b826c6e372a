/*
 * Base for variable-size types. In the record each value has a 4-byte header of two 16-bit fields,
 * the length and then the data position relative to the header, both read with BitConverter. The
 * bytes themselves lie at that position.
 */
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class descriptor for variable size datatypes.
    /// </summary>
    public abstract class VariableLengthDataType : ArrayDataType
    {
        int _maxlength;
        
        public override int MaximumLength => this._maxlength;
        
        /// <summary>
        /// The default length of 0 counts as unspecified.
        /// </summary>
        public override bool IsLengthSpecified => (this._maxlength > 0);

        public VariableLengthDataType(DataTypeIdentifier dbtypeid) : base(dbtypeid, 4)
        {
        }

        public override void SetMaximumLength(int maxlength)
        {
            this._maxlength = maxlength;
        }


        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            // Example: at offset 10, a length of 5 and a relative position of 12 copy buffer bytes
            // 22 through 26.
            int len = BitConverter.ToUInt16(buffer, offset);
            int lobposition = offset + BitConverter.ToUInt16(buffer, offset + 2);
            byte[] data = new byte[len];
            Array.Copy(buffer, lobposition, data, 0, len);
            return data;
        }


        public override int GetMemorySpaceRequired()
        {
            // Reserves the 4-byte header plus the declared maximum, for example 4 + 100 = 104 for
            // a length of 100.
            return this.FixedPartLength + this.MaximumLength;
        }
    }
}
