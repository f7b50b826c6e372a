/*
 * Star column as in SELECT (*). It is typed BIT, emits the constant 1 and rewrites as a single
 * star.
 */
using SOLDATRA.Factory;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Load;

namespace SOLDATRA.Language.Queries
{
	internal class ColumnWildcard : Bucket, IGenerateCode
	{
		public override IDataType GetDataType()
		{
			return DataTypeFactory.BIT;	// SELECT (*) FROM T
		}


		public void Emit(StatementContext context)
		{
			context.Emit( new LoadInt32( 1 ) );
		}


		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Append( "*" );
		}
	}
}
