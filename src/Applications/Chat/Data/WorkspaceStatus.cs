/*
 * Workspace state: collection, default user and display name under column descriptors that allow
 * nulls, catalog and inventory flags, and master and catalog locations shown as repository URIs.
 */
using Common;

namespace Applications.Chat.Data
{
	public class WorkspaceStatus
	{
		[ColumnDescriptor("uri-info", allowNull: true)]
		public string CollectionURI;

		[ColumnDescriptor("contact-view", allowNull: true)]
		public string DefaultUserName;

		[ColumnDescriptor("chat-display-name", allowNull: true)]
		public string DisplayName;

		public string Description;

		public bool IsCatalogConfigured;

		public bool IsInventoryAvailable;

		public bool IsUserPublished;

		[ColumnDescriptor("repository-uri", allowNull: true)]
		public string MasterLocation;

		[ColumnDescriptor("repository-uri", allowNull: true)]
		public string CatalogLocation;
	}
}
