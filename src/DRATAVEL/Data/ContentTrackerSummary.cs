/*
 * Counts streams, containers and missing streams in one summary record.
 */
namespace DRATAVEL.Data
{
	public class ContentTrackerSummary
	{
		public int NumberOfStreams;
		public int NumberOfContainers;
		public int NumberOfMissingStreams;

		public ContentTrackerSummary()
		{ }
	}
}
