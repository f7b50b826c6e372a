/*
 * Records whether a stream upload succeeded, whether the stream was found locally, and any error.
 */
using System;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Read;

namespace DORLERIA.Streams.IO
{
    public class RepositoryUploadResult
    {
        public bool Success;
        public bool FoundInLSR;
        public Exception Error;
        public byte[] StreamKey;
    }
}
