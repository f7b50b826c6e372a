/*
 * Counts the members of a minter group and how many of them have published.
 */
namespace MIBEVIA.Data.Host
{
	public class MinterGroupSummary
	{
		public int MemberCount;
		public int PublishedCount;
	}
}
