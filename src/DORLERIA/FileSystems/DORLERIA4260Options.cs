using System;

namespace DORLERIA.FileSystems
{
    /// <summary>
    /// Options of a DORLERIA4260 file system, passed on to the namespaces it opens.
    /// </summary>
    [Flags]
    public enum DORLERIA4260Options
    {
        None = 0,
    }
}
