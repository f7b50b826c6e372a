/*
 * Unmount instruction whose option both sets ByName and is emitted in place of the base flags
 * byte.
 */
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Interfaces;
using SOLDATRA.Exceptions;
using SOLDATRA.Op.Load;

namespace SOLDATRA.Op.Catalog
{
    [Opcode(OpcodeClass.Single, false)]
    public class CatalogUnMount : CatalogInstructionWithName
    {
        public CatalogUnMountOption Option { get; private set; }

        public CatalogUnMount(CatalogUnMountOption option)
            : base(option == CatalogUnMountOption.ByName)
        {
            this.Option = option;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // This override replaces the base emit, so the flags byte holds the option's numeric
            // value rather than the 1 or 0 from ByName.
            writer.WriteFlags((byte)Option);
        }

        public static Instruction[] Create(string directory, string dbname)
        {
            // Create pushes dbname and then directory, and always unmounts by name.
            return new Instruction[] {
                new LoadString(dbname),
                new LoadString(directory),
                new CatalogUnMount(option: CatalogUnMountOption.ByName)
            };
        }
    }
}
