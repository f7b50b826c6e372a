namespace Applications.Chat.Data
{
	/// <summary> Container for a list of action command identifiers. </summary>
	public class ActionCommandIDList
	{
		/// <summary> The list of action command identifiers as text. </summary>
		public string SList;
	}
}
