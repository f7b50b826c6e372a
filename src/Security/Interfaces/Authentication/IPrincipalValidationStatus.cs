namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// A principal whose validity is checked on demand; ValidateStatus throws when it is not
	/// valid.
	/// </summary>
	public interface IPrincipalValidationStatus
	{
		void ValidateStatus();
	}
}
