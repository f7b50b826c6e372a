/*
 * Holds the number of bytes a repository read produced.
 */
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Read;

namespace DORLERIA.Streams.IO
{
    public class RepositoryReadResult
    {
        public int Bytes;
    }
}
