/*
 * Plain data record describing the volume that holds a path, as returned by
 * LocalFileInformation.GetVolumeInformation.
 */
using System;

namespace DORLERIA.Local
{
    /// <summary>
    /// Provides information about a volume.
    /// </summary>
    public class LocalVolumeInformation
    {
        public String FileSystemName;
        public String VolumeName;
        public Boolean SupportsExactTimes;
        public String MountPoint;
        public String RelativePath;
        public Guid VolumeGuid;
    }
}
