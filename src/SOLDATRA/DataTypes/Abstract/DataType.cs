using Common;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;
using SOLDATRA.PhysicalSchema;
using System;
using SOLDATRA.Language;

namespace SOLDATRA.DataTypes.Abstract
{
    /// <summary>
    /// Standard base class for datatypes.
    /// </summary>
    public abstract class DataType : IDataType, ISQLRewriteable
    {
        /// <summary>
        /// Returns a DataType identification constant representing the data type.
        /// </summary>
        public DataTypeIdentifier TypeID { get; }

        /// <summary>
        /// Returns a reference to a network serializable datatype reference.
        /// </summary>
        public virtual DataTypeIdentifier SerializeAsTypeID => this.TypeID;

        /// <summary>
        /// Name of the data type.
        /// </summary>
        public string TypeName => this.TypeID.ToString();

        /// <summary>
        /// Length expressed in bytes of fixed part of this data type.
        /// </summary>
        public virtual Int32 FixedPartLength { get; }

        /// <summary>
        /// If the datatype has a length specification, this property reveals the specification value.
        /// Otherwise it returns a 0 value.
        /// </summary>
        public virtual Int32 MaximumLength => 0;

        /// <summary>
        /// Maximum allowable by protocol for length specification.
        /// </summary>
        public virtual Int32 MaximumAllowableLength =>  0;

        /// <summary>
        /// Identifies a datatype that supports length especification.
        /// Having this property set to true does not require a load
        /// time value to be set, it just points out to compile time that
        /// the datatype allows one.
        /// </summary>
        public virtual Boolean HasLengthSpecification => false;

        /// <summary>
        /// Identifies a datatype that requires length specification.
        /// Having this property set to true requires a load time value
        /// for the length specification. This loadtime must be initialized
        /// and pushed to the stack to prepare the connection send the
        /// datatype information.
        /// </summary>
        public virtual Boolean RequiresLengthSpecification => false;

        /// <summary>
        /// Identifies a datatype with a fixed storage area computed with
        /// the maximum lenght terms, where the space left unused is filled
        /// with binary or space characters.
        /// </summary>
        public virtual Boolean IsFixedLengthWithSize => false;

        /// <summary>
        /// Returns a string representation of the C type that corresponds
        /// with this data type.
        /// </summary>
        public virtual string CType => null;

        public virtual Boolean IsComparable => true;

        public virtual Boolean IsImage => false;

        public abstract Type GetRuntimeType();

        public Boolean IsUndefined => this.TypeID == DataTypeIdentifier.Undefined;

        public virtual Boolean IsLengthSpecified => true;

        /// <summary>
        /// The fixed part is the size in bytes of a value's slot in a record; variable types also
        /// store their payload elsewhere.
        /// </summary>
        protected DataType(DataTypeIdentifier typeid, Int32 fplength)
        {
            this.TypeID = typeid;
            this.FixedPartLength = fplength;
        }

        /// <summary>
        /// Mutates and returns this instance, so a shared instance changes for every holder.
        /// </summary>
        public DataType WithMaximumLength(Int32 length)
        {
            this.SetMaximumLength(length);
            return this;
        }

        /// <summary>
        /// Default throws; only types that know their record layout override this.
        /// </summary>
        public virtual Object ExtractRecordValue(byte[] buffer, Int32 offset)
        {
            throw new NotImplementedException("E4405-24: datatype [" + this.GetType().Name + "] don't know how to extract.");
        }

        public virtual Object ExtractBareValue(byte[] buffer)
        {
            throw new NotImplementedException("E4405-25: datatype [" + this.GetType().Name + "] don't know how to extract.");
        }

        public virtual string GetReparseableString()
        {
            string text = this.TypeName;

            // Produces text such as "VARCHAR (20)" that can be parsed back.
            if (this.HasLengthSpecification)
                text += " (" + this.MaximumLength + ")";

            return text;
        }

        public virtual LoadInstruction DefaultValueLoadInstruction()
        {
            throw new NotSupportedException("E2468-25: SQL datatype [" + this + "] does not support default value.");
        }

        /// <summary>
        /// Default rejects lengths; subclasses with a length override this.
        /// </summary>
        public virtual void SetMaximumLength(Int32 maxlength)
        {
            throw new InvalidOperationException("E4241-11: datatype "+ this.TypeName + " does not support length specification.");
        }

        /// <summary>
        /// Default rejects every operator and logs at debug level; subclasses accept their own
        /// operator families first.
        /// </summary>
        public virtual bool SupportsOperator(IOperator op)
        {
            Log.Debug("W4241-12: datatype [{0}] does not support operator [{1}].", this.GetType().Name, op);
            return false;
        }

        /// <summary>
        /// Returns the memory space needed for data extraction.
        /// </summary>
        /// <returns>Number of bytes required for data extraction.</returns>
        public virtual int GetMemorySpaceRequired()
        {
            return this.FixedPartLength;
        }


        public Int32 ExtractInt32(byte[] buffer, Int32 offset)
        {
            Int32 value = 0;

            // Little-endian: the byte at offset becomes the lowest byte. Example: 01 02 00 00
            // gives 513.
            for (Int32 i = 0; i < 4; i++)
            {
                // The fourth byte shifted by 24 sets the sign bit, so negative values come back
                // correctly.
                value |= buffer[offset + i] << (8 * i);
            }

            return value;
        }

        public Int64 ExtractInt64(byte[] buffer, Int32 offset)
        {
            // Built as unsigned so shifting the eighth byte by 56 does not sign-extend; the final
            // cast reinterprets the bits.
            UInt64 value = 0;

            for (Int32 i = 0; i < 8; i++)
            {
                UInt64 shifted = buffer[offset + i];
                shifted <<= (8 * i);
                value |= shifted;
            }

            return (Int64)value;
        }
    }
}
