/*
 * Base for a file held inside a BlockDeviceContainer. Each instance gets a handle number unique
 * within the process, carries its name, index and device kind, and keeps an open count so that the
 * last Close hands the file back to its container. Subclasses supply Read and Write over
 * IOParameters.
 */
using System.Threading;
using Common;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Abstract
{
	public abstract class BlockDeviceFile
	{
		public DeviceKind Characteristic
		{
			get;
		}
		
		public BlockDeviceContainer Container
		{
			get;
		}
		
		public int HandleNumber
		{
			get;
		}
		
		public int FileIndex
		{
			get;
		}
		
		public virtual long FileSize
			=> 0L;
		
		public string Name
		{
			get;
		}
		
		protected int OpenCount
			=> this._opencount;

		private static int _seed;
		private int _opencount;
		
		public BlockDeviceFile(BlockDeviceContainer container, string name, int fileindex, DeviceKind character)
		{
			this.Name = name;
			this.FileIndex = fileindex;
			this.Container = container;
			// Interlocked on the shared static seed gives each instance a distinct handle,
			// starting at 1, even when files are created on several threads.
			this.HandleNumber = Interlocked.Increment(ref _seed);
			this.Characteristic = character;
			// The creator holds the first reference.
			this._opencount = 1;
		}

		public override string ToString()
		{
			return (this.GetType().Name + "(" + this.Container.ContainerKey + "/" + this.Name + ")");
		}
		
		public virtual void Clear()
		{
		}

		public abstract int Read(IOParameters io);
		public abstract void Write(IOParameters io);

		public virtual void Close()
		{
			// Only the call that brings the count exactly to zero notifies the container.
			if(0 == Interlocked.Decrement(ref this._opencount))
			{
				this.Container.Close(this);
			}
		}
	}
}
