/*
 * Describes a queued job: its ID, type, subject, parameters and due time.
 */
using System;

namespace DRATAVEL.Data
{
	public class JobStatus
	{
		public int JobID;
		public string JobType;
		public int SubjectID;
		public string JobParameters;
		public DateTime DueTime;

		public JobStatus()
		{ }
	}
}
