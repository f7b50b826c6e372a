/*
 * Mutable data gathered by one replication run: decoded change-set publications, counts, the last
 * timestamp, upload results and the repository URI.
 */
using DORLERIA.Streams.IO;
using System;
using System.Collections.Generic;

namespace DORLERIA.Replication.Data
{
	public class ReplicationResult
	{
		public List<ChangeSetPublication> Publications;

		public DateTime LastRTS;

		public int NumberOfStreams;

		public int NumberOfAttachments;

		public List<RepositoryUploadResult> UploadResults;

		public List<RepositoryUploadResult> UploadsMissingLSR;

		public string RepositoryURI;

		/// <summary>
		/// Creates the list on the first non-null publication and ignores null, so Publications
		/// stays null if none is added; returns this for chaining.
		/// </summary>
		public ReplicationResult WithPublication(ChangeSetPublication publication)
		{
			if (publication != null)
			{
				this.Publications = this.Publications ?? new List<ChangeSetPublication>();
				this.Publications.Add(publication);
			}
			return this;
		}
	}
}
