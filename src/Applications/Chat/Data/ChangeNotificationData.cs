using System.Collections.Generic;

namespace Applications.Chat.Data
{
	/// <summary> Container for a collection of notification records relating to Notify. </summary>
	public class ChangeNotificationCollection
	{
		/// <summary> Gets or sets an array of notification records. </summary>
		public List<ChangeNotificationRecord> Records;
	}

	/// <summary> Container for notification information. </summary>
	public class ChangeNotificationRecord
	{
		/// <summary> The storage location address of the item which the notification refers to. </summary>
		public string URI;

		/// <summary>
		/// Parameterless constructor so serializers can create an empty record.
		/// </summary>
		public ChangeNotificationRecord() { }

		/// <summary>
		/// The URI is stored as given, null included.
		/// </summary>
		public ChangeNotificationRecord( string uri )
		{
			URI = uri;
		}
	}
}
