/*
 * Contracts for types that read and write themselves with BERReader and BERWriter, and for turning
 * objects into BER nodes and back.
 */
namespace Serialization.BER
{
    public interface IBERSerializable 
    {
        void ReadBer(BERReader reader);

        void WriteBer(BERWriter writer);
    }

    public interface IBERSerializerContext
	{
		BERNode SerializeToNode(object m);

		object DeserializeFromNode(BERNode node);
	}
}
