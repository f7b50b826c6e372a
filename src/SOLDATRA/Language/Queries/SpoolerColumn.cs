/*
 * Column read from a spooler by field number. Emission fetches that field from the given spooler,
 * and field numbers must be positive.
 */
using SOLDATRA.Diagnostics;
using SOLDATRA.Op.Spooler;

namespace SOLDATRA.Language.Queries
{
	internal class SpoolerColumn : Bucket, IGenerateCode
	{
		public int FieldId { get; }

		public SpoolerCreate Spooler { get; }


		public SpoolerColumn(SpoolerCreate spooler, int fieldid )
		{
			RuntimeChecking.Check( fieldid > 0 );
			FieldId = fieldid;
			Spooler = spooler;
		}


		public void Emit(StatementContext context)
		{
			context.Emit( new SpoolerGetField( Spooler, FieldId ) );
		}
	}
}
