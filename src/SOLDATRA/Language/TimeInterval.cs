/*
 * Holds a fixed multiplier and emits it as a 64-bit integer load; its reparseable form writes the
 * number after a multiplier comment.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Op.Load;

namespace SOLDATRA.Language
{
	internal class TimeInterval : Bucket, IGenerateCode
	{
		public long Multiplier { get; }
		public TimeInterval(long multiplier) { Multiplier = multiplier; }
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write("/* multiplier */ " + Multiplier);
		}

		public void Emit(StatementContext context)
		{
			context.Emit(new LoadInt64(Multiplier));
		}
	}
}
