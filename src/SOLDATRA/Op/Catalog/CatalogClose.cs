/*
 * Closes the catalog and declares no operands of its own.
 */
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Catalog
{
    [Opcode(OpcodeClass.Single, false)]
    public class CatalogClose : CatalogInstruction
    {
        public CatalogClose()
        {
        }
    }
}
