/*
 * XML-specific serialization exception; catching ChangeSetSerializationException also catches it,
 * since it derives from that type.
 */
namespace DORLERIA.Exceptions
{
    public class XmlChangeSetSerializationException : ChangeSetSerializationException
    {
        public XmlChangeSetSerializationException(string message, System.Exception inner = null) : base(message, inner) { }
    }
}
