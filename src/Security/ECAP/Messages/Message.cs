/*
 * Base of every ECAP message: a BER-serialized element list, empty at construction, that handlers
 * read and append to.
 */
namespace Security.ECAP.Messages;

using System.Collections.Generic;
using global::Serialization;

public abstract class Message
{
    [BERSerialization(1)]
    public List<object> Elements = new List<object>();

    protected Message()
    {
    }
}
