namespace DRATAVEL.Data
{
	/// <summary>
	/// Operation of a retention request; Default takes the action the function applies by default.
	/// </summary>
	public enum RetentionAction
	{
		Default = 0,
		Retain = 1,
		Unretain = 2,
		Inquiry = 3,
		StreamListing = 4,
		PolicyListing = 5,
		Delete = 6,
	}
}
