using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
{
    /// <summary>
    /// Value leaving the account.
    /// </summary>
    public class TransferRecord : FinancialRecord
    {
    }
}
