/*
 * Lists job status records together with a timestamp.
 */
using System;
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class JobStatusCollection
	{
		public List<JobStatus> Jobs;
		public DateTime Timestamp;

		public JobStatusCollection()
		{ }
	}
}
