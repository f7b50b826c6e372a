using System.Collections.Generic;

namespace MIBEVIA.Data.Accounts
{
    /// <summary>
    /// Per-block summary filled by GetTransactionInfo; Vouchers stays null for manifest-only
    /// blocks.
    /// </summary>
    public class AccountTransactionInfo
    {
        public List<Amount> Vouchers;                    // A list of structured value vouchers

        public bool WasReceived;                // Indicator of an incoming transaction
        public bool WasTransferred;             // Indicator of an outgoing transaction

        public string RecordType;
    }
}
