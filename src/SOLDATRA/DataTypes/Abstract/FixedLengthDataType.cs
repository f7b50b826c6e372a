/*
 * Base for fixed-size types whose storage width equals the declared length. SetMaximumLength
 * stores one value that serves as both MaximumLength and FixedPartLength. Serialization uses an
 * identifier that each subclass chooses.
 */
using SOLDATRA.PhysicalSchema;
using System;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class descriptor for fixed length datatypes.
    /// </summary>
    abstract class FixedLengthDataType : ArrayDataType
    {
        Int32 _maxlength;

        public override DataTypeIdentifier SerializeAsTypeID => this.GetSerializationDataType();

        protected abstract DataTypeIdentifier GetSerializationDataType();

        public override Int32 MaximumLength => this._maxlength;

        public override Int32 FixedPartLength => this._maxlength;

        public override Boolean IsFixedLengthWithSize => true;

        /// <summary>
        /// The -1 passed to the base is not read through FixedPartLength, which is overridden to
        /// return the stored length; that length is 0 until SetMaximumLength runs.
        /// </summary>
        public FixedLengthDataType(DataTypeIdentifier dbtypeid) : base(dbtypeid, -1)
        { }

        public override void SetMaximumLength(Int32 maxlength)
        {
            this._maxlength = maxlength;
        }
    }
}
