namespace Security.Interfaces.Catalogs
{
	/// <summary>
	/// A catalog whose content is protected: outer protection covers the whole catalog, inner
	/// protection single entries.
	/// </summary>
	public interface ICatalogProtection
	{
		void SetProtection(ISecurityStreamProtection outer, ISecurityStreamProtection inner);
	}
}
