namespace MIBEVIA.Security;

/// <summary>
/// Chooses which set of rules a block is checked against.
/// </summary>
public enum BlockValidationMode
{
	AccountBook,

	Validator,

	MinterCoin
}
