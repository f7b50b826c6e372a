using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class descriptor for large object datatypes.
    /// </summary>
    public abstract class ImageDataType : DataType
    {
        /// <summary>
        /// Returns a reference to a network serializable datatype reference.
        /// </summary>
        public override DataTypeIdentifier SerializeAsTypeID => this.GetSerializationDataType();

        /// <summary>
        /// Large objects are sent under a network type chosen by each subclass.
        /// </summary>
        protected abstract DataTypeIdentifier GetSerializationDataType();

        public override bool IsComparable => false;

        public override string CType => "DB_UI64";

        public override bool IsImage => true;

        /// <summary>
        /// Records hold an 8-byte reference, not the object data.
        /// </summary>
        public ImageDataType(DataTypeIdentifier dbtypeid) : base(dbtypeid, 8)
        {
        }
    }
}
