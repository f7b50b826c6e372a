namespace Applications.Chat.Data
{
	/// <summary> Provides information about an attachment result. </summary>
	public class ChatAttachmentResult
	{
		/// <summary>
		/// Holds no data; only its presence is reported.
		/// </summary>
		public ChatAttachmentResult()
		{
		}
	}
}
