/*
 * Common base for every on-disk block. CP records the stream position where the block starts, and
 * HeaderLength records its padded header size. Flags goes through overridable accessors, so a
 * subclass can map the flag byte onto a field of its own.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Abstract
{
	public abstract class BlockHeader
	{
		public long CP;

		public abstract BlockType Type
		{
			get;
		}
		
		private byte _flags;

		public virtual byte Flags
		{
			get => this.GetFlags();
			set => this.SetFlags(value);
		}
		
		public ushort HeaderLength
		{
			get;
			internal set;
		}
		
		protected virtual void SetFlags(byte flags) => this._flags = flags;
		protected virtual byte GetFlags() => this._flags;
	}
}
