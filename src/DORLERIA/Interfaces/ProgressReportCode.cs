namespace DORLERIA.Interfaces
{
    /// <summary>
    /// The kind of a progress report: an operation started or ended.
    /// </summary>
    public enum ProgressReportCode
    {
        start,
        end,
    }
}
