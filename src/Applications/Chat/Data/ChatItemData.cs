using System.Collections.Generic;

namespace Applications.Chat.Data
{
	/// <summary> A chat item data. </summary>
	[Common.DataSetDescriptor( null, null, false )]
	public class ChatItemData
	{
		/// <summary> Contains the simple name of the artifact or the logical name of the chat item. </summary>

		[Common.ColumnDescriptor( "chat-item-link", true, null, false, false, null, 0, null, null, "header", null, null )]

		public string Name;

		/// <summary> The assigned name of the artifact if one has been asigned. </summary>

		[Common.ColumnDescriptor( null, true, null, false, false, "6cm", 100, null, null, null, null, null )]

		public string DisplayName;

		/// <summary> The author of the item. </summary>

		[Common.ColumnDescriptor( "chat-item-author", true, null, false, false, null, 0, null, null, null, null, null )]

		public string Author;

		/// <summary>
		/// An indication of the type of artifact or known semantic category of the data.
		/// Example: Container, TestSuite, Certificate etc.
		/// </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string Template;

		/// <summary> Any description of the chat item. </summary>

		[Common.ColumnDescriptor( "description-html", false, null, false, false, "300px", 101, null, null, null, null, null )]

		public string Description;

		/// <summary> Provides the size of the item in bytes. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public long FileSize;

		/// <summary> Provides the resource name of the file size. </summary>

		[Common.ColumnDescriptor( null, true, "right", false, false, "80px", 0, null, null, null, null, null )]

		public string FileSizeRID;

		/// <summary> Provides date and time of the file. </summary>

		[Common.ColumnDescriptor( "shortdatetime", true, "right", false, false, "70px", 0, null, null, null, null, null )]

		public string ChangeTimeRT;

		/// <summary> Provides change time as ticks. It can be used in the UI to compare tmes efficiently. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string ChangeTimeTick;

		/// <summary> Provides an icon representing the kind of item. </summary>

		[Common.ColumnDescriptor( "text-resource", true, null, false, false, "20px", -9, null, null, "header", null, null )]

		public string IconURI;

		/// <summary> Specifies the rendering template. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public List<string> RenderingTemplates;

		/// <summary> URI of the main content. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string MainContentURI;

		/// <summary> Command actions that are associated with the dataset in the collection model. </summary>

		[Common.ColumnDescriptor( "actions", true, null, false, false, "20px", -8, null, null, "header", null, null )]

		public List<object> Actions;
        
        /// <summary> URI of the resource that contains the data described by the dataset. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string CollectionURI;

		/// <summary> Provides the path relationship to the workspace. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string RelativePath;

		/// <summary> An indication of the manafest kind. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string ManifestKind;

		/// <summary> Names of participants. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public List<string> ParticipantNames;

		/// <summary> Gets or sets URI of the logo. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string LogoURI;

		/// <summary> Gets or sets URI of the revenue account. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public string RevenueAccountURI;

		/// <summary> Gets or sets a value indicating whether enablecomments flag is set. </summary>

		[Common.ColumnDescriptor( null, false, null, false, false, null, 0, null, null, null, null, null )]

		public bool EnableCommentOn;
	}
}
