using QUASADEX.Commands;

namespace Applications.Chat.Data
{
	/// <summary> Indications provide visual feedback that something is happening in the application. </summary>

	public class ChatIndication
	{
		/// <summary> Gets or sets the CName of the CSS class. </summary>

		public string CssClass;

		/// <summary> Gets or sets the name of the icon. </summary>

		public string IconRID;

		/// <summary> Gets or sets the content. </summary>

		public string Content;
	}
}
