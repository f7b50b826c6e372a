/*
 * Describes a job to queue: its type, subject ID and encoded parameters.
 */
namespace DRATAVEL.Data
{
	public class JobParameters
	{
		public string JobType;
		public int SubjectID;
		public string EncodedParameters;
		
		public JobParameters()
		{ }
	}
}
