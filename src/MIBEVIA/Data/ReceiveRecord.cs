using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
{
    /// <summary>
    /// Value entering the account; SenderBlock is the key of the sender's transfer block.
    /// </summary>
    public class ReceiveRecord : FinancialRecord
    {
        public byte[] SenderBlock;
    }
}
