/*
 * Session status record; ColumnDescriptor attributes give annotated fields a display kind, width
 * or priority, and allowNull marks Actions, ActiveUPN and HomeRepositoryURI as optional, while
 * DefaultRepositoryURI uses the same kind without it. DisplayName and Indications carry no
 * descriptor.
 */
using Common;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class SessionStatusResult
	{
		[ColumnDescriptor("actions", color: "header", width: "20px"
			, priority: -100, allowNull: true)]
		public List<object> Actions;

		[ColumnDescriptor("contact-view", allowNull: true)]
		public string ActiveUPN;

		public string DisplayName;

		[ColumnDescriptor()]
		public string SecurityImplementation;

		[ColumnDescriptor()]
		public bool IsInventoryAvailable;

		[ColumnDescriptor()]
		public bool CanInventoryBeMounted;

		[ColumnDescriptor()]
		public string SecurityDirectory;

		[ColumnDescriptor()]
		public string ContactURI;

		[ColumnDescriptor("repository-uri", allowNull: true)]
		public string HomeRepositoryURI;

		[ColumnDescriptor("repository-uri")]
		public string DefaultRepositoryURI;

		public List<ChatIndication> Indications;
	}
}
