/*
 * Plain settings bag for opening or creating a block device container, with optional protection
 * parameters.
 */
using SOLDATRA.Exceptions;

namespace SOLDATRA.BlockDevices.Data
{
	public class BlockDeviceContainerParameters
	{
		public bool CreateIf;
		public string BlockDeviceDriver;
		public string FilesDirectory;
		public ProtectionParameters Protection;
	}
}
