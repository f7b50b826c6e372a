namespace Security.Interfaces
{
	/// <summary>
	/// Marks a symmetric key whose protected output carries neither IV nor authentication tag.
	/// </summary>
	public interface ISymmetricKeyWithNoIVATAG
	{
	}
}
