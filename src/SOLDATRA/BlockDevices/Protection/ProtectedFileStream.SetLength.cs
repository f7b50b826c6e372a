namespace SOLDATRA.BlockDevices.Protection
{
	public partial class ProtectedFileStream
	{
		/// <summary>
		/// Sets the length of the protected part; the physical file keeps its unprotected prefix.
		/// </summary>
		public override void SetLength(long value)
		{
			this.PhysicalFile.SetLength(this.PhysicalOffset + value);
			if (value < this.Position) this.Position = value;
		}
	}
}
