/*
 * Returns a job ID together with an error message.
 */
namespace DRATAVEL.Data
{
	public class JobResult
	{
		public int JobID;
		public string ErrorMessage;
		
		public JobResult()
		{ }
	}
}
