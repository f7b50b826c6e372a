/*
 * Computes the SHA-256 digest of an entire source stream by copying it asynchronously into a
 * digest-writing stream. The task then stores the digest in Result. Any setup failure completes
 * the task at once, and a failed copy completes it with the copy's error and no digest.
 */
using System;
using System.IO;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using Security.Streams;

namespace DORLERIA.Streams.IO.Write
{
    public class RepositoryDigestTask : RepositoryWriteTask
    {
        private Stream Source { get; }

        private SHA256DigestWriteStream Destination { get; set; }

        public RepositoryDigestTask(Stream source)
        {
            Source = source;
        }

        public override void Begin()
        {
            try
            {
                Destination = new SHA256DigestWriteStream();
                // The source must be at its start, so that the digest covers all of its content.
                // If it is not, the check throws, and the catch below completes the task with that
                // error.
                Check(Source.Position == 0);
                // Task.Exception is null after a successful copy, so DigestCompleted sees no
                // error.
                Source.CopyToAsync(Destination).ContinueWith(t => DigestCompleted(t.Exception));
            }
            catch (Exception ex)
            {
                SetComplete(ex);
            }
        }

        private void DigestCompleted(Exception error)
        {
            if (error == null)
            {
                Result.Digest = Destination.GetDigest();
            }
            SetComplete(error);
        }
    }
}
