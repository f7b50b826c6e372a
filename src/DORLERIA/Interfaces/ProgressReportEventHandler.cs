namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Receives the start and end reports of a data transfer.
    /// </summary>
    public delegate void ProgressReportEventHandler(object sender, ProgressReportEventArgs e);
}
