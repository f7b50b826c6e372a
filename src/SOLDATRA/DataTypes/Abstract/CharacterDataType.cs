/*
 * Base for character types whose values are decoded as UTF-8 strings. Record values arrive from
 * the variable-length base as copied raw bytes and are turned into text here, while bare buffers
 * are decoded whole.
 */
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using System;
using System.Text;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class descriptor for character based variable size datatypes.
    /// </summary>
    public abstract class CharacterDataType : VariableLengthDataType
    {
        public override string CType => "char *";

        public CharacterDataType(DataTypeIdentifier dbtypeid) : base(dbtypeid)
        { }

        public override Type GetRuntimeType()
        {
            return typeof(String);
        }

        public override object ExtractRecordValue(byte[] buffer, int offset)
        {
            object result = base.ExtractRecordValue(buffer, offset);

            // VariableLengthDataType copies the value's bytes out of the record into a byte array,
            // which this line decodes.
            if (result is byte[])
                return Encoding.UTF8.GetString((byte[])result);
            else
                throw new NotImplementedException();
        }

        public override object ExtractBareValue(byte[] buffer)
        {
            // Decodes every byte of the buffer, so any trailing bytes beyond the value become part
            // of the string.
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
