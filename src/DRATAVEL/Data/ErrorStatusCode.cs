namespace DRATAVEL.Data
{
	/// <summary>
	/// Status code of a failed CUBE call; zero is the unspecified error.
	/// </summary>
	public enum ErrorStatusCode
	{
		Unspecified = 0,
		ApplicationError = 1,
		BadSignature = 2,
	}
}
