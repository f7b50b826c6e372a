namespace MIBEVIA.Security;

/// <summary>
/// Chooses which set of rules a block is checked against.
/// </summary>
public enum BlockValidationMode
{
	AccountBook,

	Validator,

	MinterCoin,

	/// <summary>
	/// The last block of the batch a validator is asked to sign: another name of Validator.
	/// </summary>
	Root = Validator,

	/// <summary>
	/// An earlier block of that batch, checked as the account book checks it: another name of
	/// AccountBook.
	/// </summary>
	Branch = AccountBook
}
