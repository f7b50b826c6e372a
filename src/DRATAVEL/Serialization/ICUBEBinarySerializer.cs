using Serialization.OBTANOR;

namespace DRATAVEL.Serialization
{
	/// <summary>
	/// Binary serializer of the CUBE data objects (the tag map of the CUBE interface type set).
	/// </summary>
	public interface ICUBEBinarySerializer : IS4450Serializer
	{
	}
}
