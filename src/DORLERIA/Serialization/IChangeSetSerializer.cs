/*
 * Writes a ChangeSet to a stream and reads one back; the read parameters are optional.
 */
using DORLERIA.Changes;
using System.IO;

namespace DORLERIA.Serialization
{
    public interface IChangeSetSerializer
    {
        void Write(ChangeSet cset, Stream stream);
        ChangeSet Read(Stream stream, ChangeSetReadParameters parameters = null);
    }
}
