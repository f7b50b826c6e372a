/*
 * Mount instruction, with a helper that builds the full sequence; the mount consumes the three
 * pushed strings, hence Balance -3.
 */
using SOLDATRA.Interfaces;
using SOLDATRA.Op.Load;

namespace SOLDATRA.Op.Catalog
{
    [Opcode(OpcodeClass.Single, false)]
    public class CatalogMount : CatalogInstruction
    {
        public override int Balance { get { return -3; } }

        public static Instruction[] Create(string directory, string name, string schemadll = null)
        {
            // A null schemadll becomes "default"; the strings are pushed schema first and
            // directory last, the reverse of parameter order.
            schemadll = schemadll ?? "default";
            return new Instruction[] {
                new LoadString(schemadll),
                new LoadString(name),
                new LoadString(directory),
                new CatalogMount()
            };
        }

        public CatalogMount() : base()
        {
        }
    }
}
