/*
 * Base for predicates: every relation has data type BIT and must emit its own code into a
 * statement context.
 */
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Factory;

namespace SOLDATRA.Language.Relations.Abstract
{
    internal abstract class Relation : Bucket, IGenerateCode
    {
        public override IDataType GetDataType() => DataTypeFactory.BIT;

        public abstract void Emit(StatementContext context);

        protected Relation()
        {
        }
    }
}
