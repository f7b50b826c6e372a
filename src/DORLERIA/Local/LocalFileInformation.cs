using System;
using System.IO;
using System.Linq;

namespace DORLERIA.Local
{
    /// <summary>
    /// The physical anchor of a local object: its full path, whether it exists, its file: URI
    /// and the volume that holds it.
    /// </summary>
    public class LocalFileInformation
    {
        /// <summary>
        /// Gets the full local path.
        /// </summary>
        public string LocalPath { get; }

        /// <summary>
        /// Gets whether a directory or a file exists at the path.
        /// </summary>
        public bool Exists => Directory.Exists(LocalPath) || File.Exists(LocalPath);

        public LocalFileInformation(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            this.LocalPath = Path.GetFullPath(path);
        }

        public override string ToString() => GetType().Name + "(" + LocalPath + ")";

        /// <summary>
        /// Gets the file: URI of the path.
        /// </summary>
        public Uri GetURI() => new Uri(LocalPath);

        /// <summary>
        /// Describes the volume that holds the path: the mounted drive with the longest root that
        /// contains it, and the path relative to that root.
        /// </summary>
        public LocalVolumeInformation GetVolumeInformation()
        {
            var comparison = (Path.DirectorySeparatorChar == '\\') ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            var drive = DriveInfo.GetDrives()
                .Where(d => IsWithin(d.RootDirectory.FullName, LocalPath, comparison))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();

            if (drive == null)
            {
                throw new IOException("E3127-05: no volume holds the local path " + LocalPath + ".");
            }

            var root = drive.RootDirectory.FullName;
            var format = drive.IsReady ? drive.DriveFormat : null;

            return new LocalVolumeInformation()
            {
                FileSystemName = format,
                VolumeName = drive.IsReady ? drive.VolumeLabel : null,
                // FAT volumes keep times in two-second steps; other file systems keep them exactly.
                SupportsExactTimes = !(format ?? "").StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                                     && !string.Equals(format, "vfat", StringComparison.OrdinalIgnoreCase)
                                     && !string.Equals(format, "msdos", StringComparison.OrdinalIgnoreCase),
                MountPoint = root,
                RelativePath = LocalPath.Substring(Math.Min(root.Length, LocalPath.Length)).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            };
        }

        private static bool IsWithin(string root, string path, StringComparison comparison)
        {
            var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(path, trimmed, comparison)
                || trimmed.Length == 0
                || path.StartsWith(trimmed + Path.DirectorySeparatorChar, comparison);
        }
    }
}
