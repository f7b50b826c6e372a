/*
 * Abstract base for ledger records, which the converters match by type.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    public abstract class Record
    {
    }
}
