using System;

namespace Applications.Chat.Data
{
	/// <summary> Result record for the ChatCreate command. </summary>

	public class ChatCreateResult
	{
		/// <summary> The action. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string Action;

		/// <summary> Gets or sets the author. </summary>

		[Common.ColumnDescriptor( "contact-view", true, null, false, false, null, 0, null, null, null, null, null )]

		public string Author;

		/// <summary> Gets or sets the name of the collection template. </summary>

		[Common.ColumnDescriptor( null, true, null, false, false, null, 0, null, null, null, null, null )]

		public string CollectionTemplate;

		/// <summary> Gets or sets the URI of the collection. </summary>

		[Common.ColumnDescriptor( "uri-info", true, null, false, false, null, 0, null, null, null, null, null )]

		public string CollectionURI;

		/// <summary> Gets or sets information describing the description. </summary>

		[Common.ColumnDescriptor( null, true, null, false, false, null, 0, null, null, null, null, null )]

		public string Description;

		/// <summary> Gets or sets name of the display. </summary>

		[Common.ColumnDescriptor( "chat-display-name", true, null, false, false, null, 0, null, null, null, null, null )]

		public string DisplayName;

		/// <summary> Gets or sets the disposition. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public CollectionDisposition Disposition;

		/// <summary> Gets or sets name of the logical. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string LogicalName;

		/// <summary> Gets or sets the full pathname of the item. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string PresentationPath;

		/// <summary> Gets or sets the full pathname of the publication. </summary>

		[Common.ColumnDescriptor( null, true, null, false, false, null, 0, null, null, null, null, null )]

		public ChatPathSegmentList MountPathSGL;

		/// <summary> Gets or sets URI of the repository location. </summary>

		[Common.ColumnDescriptor( "repository-uri", true, null, false, false, null, 0, null, null, null, null, null )]

		public string RepositoryLocation;

		/// <summary> Provides access control data for the created item. </summary>

		[Common.ColumnDescriptor( null, true, null, false, false, null, 0, null, null, null, null, null )]

		public AccessControlCollection AccessControl;
	}
}
