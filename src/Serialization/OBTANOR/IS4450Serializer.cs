/*
 * Serializer bound to a tag map, writing objects to a BinaryWriter and reading them from a
 * BinaryReader.
 */
namespace Serialization.OBTANOR;

using System.Diagnostics.Contracts;
using System.IO;

public interface IS4450Serializer
{
	SerializationTagMap Map { get; }

	void SerializeToWriter(BinaryWriter writer, object argument);

	object DeserializeFromReader(BinaryReader reader);
}
