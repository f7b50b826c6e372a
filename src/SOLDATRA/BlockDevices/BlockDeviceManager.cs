using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using SOLDATRA.BlockDevices.Data;

namespace SOLDATRA.BlockDevices
{
	/// <summary>
	/// Keeps the block-device containers of this process, one per physical file, and tells an
	/// engine where its catalog files go: a plain directory without a driver, or the key of the
	/// container named by the files directory with the "cs:" driver.
	/// </summary>
	public class BlockDeviceManager
	{
		public const string ContainerDriver = "cs:";

		private static readonly Lazy<BlockDeviceManager> _instance = new Lazy<BlockDeviceManager>(() => new BlockDeviceManager());

		private readonly ConcurrentDictionary<string, BlockDeviceContainer> _containers = new ConcurrentDictionary<string, BlockDeviceContainer>(StringComparer.OrdinalIgnoreCase);

		public static BlockDeviceManager Instance => _instance.Value;

		/// <summary>
		/// The containers in use, in no particular order.
		/// </summary>
		public IEnumerable<BlockDeviceContainer> Containers => _containers.Values.ToArray();

		/// <summary>
		/// The container of the given physical file, created and mounted on first use; protection,
		/// when given, is set before the container is first read.
		/// </summary>
		public BlockDeviceContainer GetContainer(string physicalpath, ProtectionParameters protection = null)
		{
			var path = Path.GetFullPath(physicalpath ?? throw new ArgumentNullException(nameof(physicalpath)));
			return _containers.GetOrAdd(path, p =>
			{
				var container = new BDCS4225(p);
				if (protection != null) container.SetProtection(protection);
				container.Mount();
				return container;
			});
		}

		/// <summary>
		/// The container with the given key, or null.
		/// </summary>
		public BlockDeviceContainer FindContainer(string containerkey)
		{
			return _containers.Values.FirstOrDefault(c => c.ContainerKey == containerkey);
		}

		/// <summary>
		/// Returns what the engine passes to the library as its directory: the files directory
		/// itself (created if missing) without a driver, or, with the container driver, the key of
		/// the container that the files directory names and, after "@", the address (hexadecimal)
		/// of the callbacks through which the library reads and writes its files there
		/// (<see cref="BlockDeviceBridge"/>).
		/// </summary>
		public static string MapDirectory(BlockDeviceContainerParameters parameters)
		{
			var driver = parameters.BlockDeviceDriver;
			if (string.IsNullOrEmpty(driver))
			{
				Directory.CreateDirectory(parameters.FilesDirectory);
				return parameters.FilesDirectory;
			}
			if (!string.Equals(driver, ContainerDriver, StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("E4225-20: block device driver " + driver.Quote() + " was not supported.");

			var container = Instance.GetContainer(parameters.FilesDirectory, parameters.Protection);
			return container.ContainerKey + "@" + BlockDeviceBridge.Address.ToInt64().ToString("X");
		}
	}
}
