/*
 * Asks to publish an identified publication, with a date, to a list of repositories.
 */
using System;
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class PublisherRequest
	{
		public string PublicationIdentifier;
		public DateTime PublicationDate;
		public List<string> Repositories;

		public PublisherRequest()
		{ }
	}
}
