using System.Collections.Generic;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    /// <summary>
    /// Record moving value; Vouchers is read by balance and debug helpers.
    /// </summary>
    public abstract class FinancialRecord : Record
    {
        public List<Amount> Vouchers;             // The amounts to transfer
        public List<ReferenceElement> References; // Payload references
    }
}
