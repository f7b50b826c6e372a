/*
 * Bases for catalog instructions; the named variant emits one flags byte, 1 when the catalog is
 * addressed by name and 0 otherwise.
 */
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Interfaces;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Op.Catalog
{
    public abstract class CatalogInstruction : Instruction
    {
        protected CatalogInstruction()
        {
        }
    }

    public abstract class CatalogInstructionWithName : CatalogInstruction
    {
        /// <summary>
        /// ByName is fixed at construction and is the only state Emit writes.
        /// </summary>
        public bool ByName { get; private set; }

        public CatalogInstructionWithName(bool byname)
        {
            this.ByName = byname;
        }

        public override void Emit(IInstructionWriter writer)
        {
            writer.WriteFlags((byte)(ByName ? 1 : 0));
        }
    }
}
