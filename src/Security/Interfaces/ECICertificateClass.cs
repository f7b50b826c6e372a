namespace Security.Interfaces
{
	/// <summary>
	/// Class of an ECIC certificate, named by the class constraint of its last chain entry.
	/// </summary>
	public enum ECICertificateClass
	{
		unspecified,
	}
}
