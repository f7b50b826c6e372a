namespace DORLERIA.Interfaces
{
    /// <summary>Receives the progress of a write's content transfers (passed in <c>WriteOptions.TransferContext</c>).</summary>
    public interface ITransferContext
    {
        /// <summary>Reports a unit of transfer progress.</summary>
        void ReportWork(TransferWork work);
    }
}
