namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Receives the progress reports of data transfers, such as those of a namespace writing to its database.
    /// </summary>
    public interface IProgressReportingSink
    {
        /// <summary>Takes one start or end report.</summary>
        void Report(object sender, ProgressReportEventArgs args);
    }
}
