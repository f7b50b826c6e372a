namespace DORLERIA.Shell.Data
{
    /// <summary>
    /// Default is 0 and is used when nothing is chosen.
    /// </summary>
    public enum ChecksumFormat
    {
        Default,
        Compact
    }
}
