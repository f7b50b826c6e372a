/*
 * Open instruction that consumes two pushed strings, hence Balance -2; Create pushes dbname then
 * directory and always opens by name, so the flags byte is 1.
 */
using SOLDATRA.Op.Load;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op.Catalog
{
    [Opcode(OpcodeClass.Single, false)]
    public class CatalogOpen : CatalogInstructionWithName
    {
        public override int Balance { get { return -2; } }

        public CatalogOpen(bool byname)
            : base (byname)
        {
        }

        public static Instruction[] Create(string directory, string dbname)
        {
            return new Instruction[] {
                new LoadString(dbname),
                new LoadString(directory),
                new CatalogOpen(byname: true)
            };
        }
    }
}
