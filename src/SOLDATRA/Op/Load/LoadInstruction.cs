/*
 * Abstract base for constant-push opcodes. Each pushes one value, giving a balance of +1, and
 * exposes its type and a printable value for ToString.
 */
using SOLDATRA.DataTypes.Abstract;
using SOLDATRA.JIT;

namespace SOLDATRA.Op.Load
{
    public abstract class LoadInstruction : Instruction
    {
        protected DataType _dt;
        public abstract string StringValue { get; }

        public override int Balance => 1;

        public DataType DataType => _dt;

        public bool IsCommandData { get; set; }

        protected LoadInstruction() : base() { }

        /// <summary>
        /// Declared with new, so this type is returned only when called through a LoadInstruction
        /// reference, not through the base.
        /// </summary>
        public new DataType GetDataType() => _dt;

        protected override string DecorateToString(string result)
        {
            return base.DecorateToString(result) + (IsCommandData ? "COMDAT " : "") + StringValue;
        }
    }
} // eof SOLDATRA.Op.Load
