namespace DRATAVEL.Data
{
	/// <summary>
	/// Order in which a query walks the attachments of an anchor; Reverse is another name of Backward.
	/// </summary>
	public enum QueryDirection
	{
		Forward = 0,
		Backward = 1,
		Reverse = Backward,
	}
}
