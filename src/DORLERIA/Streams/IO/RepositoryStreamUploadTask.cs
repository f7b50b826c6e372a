/*
 * Uploads one stream from the local stream cache to a repository as an I/O task, so the dispatcher
 * queues it under its parallel limit. The asynchronous work resolves the repository service with
 * the optional security context and puts the cached stream with the retention settings. It then
 * records the outcome in Result. A failure is either stored in Result.Error or rethrown, depending
 * on NoThrow. In both cases the task completes through SetComplete once the work finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.IO.Contexts;
using Common;
using Security.Context;
using Security.Streams;

namespace DORLERIA.Streams.IO
{
    public class RepositoryStreamUploadTask : RepositoryTask<RepositoryUploadResult>
    {
        public override bool IsIO
        {
            get { return true; }
        }

        public RepositoryStreamUploadTask(IRepositoryLocator locator, byte[] streamkey, ISecurityContext security = null, bool nothrow = false, RepositoryRetentionParameters retention = null)
        {
            Repository = locator;
            Retention = retention;
            StreamKey = streamkey;
            Security = security;
            NoThrow = nothrow;
            // The key is copied into Result up front, so it is present even when the upload fails.
            Result.StreamKey = streamkey;
        }

        protected IRepositoryLocator Repository { get; }

        protected RepositoryRetentionParameters Retention { get; }

        protected ISecurityContext Security { get; }

        protected byte[] StreamKey { get; }

        private bool NoThrow { get; }

        public override void Begin()
        {
            // The continuation runs whether Work succeeds or faults, so SetComplete is always
            // called.
            Work().ContinueWith(WorkCompleted);
        }

        private async Task Work()
        {
            Exception error = null;
            try
            {
                Repository.GetRepositoryService(out IStreamRepositoryAsync repository, Security);
                using (var stream = Manager.LocalStreamCache.Get(StreamKey))
                {
                    // Set as soon as the cache returns the stream, so it stays true even if the
                    // Put that follows fails.
                    Result.FoundInLSR = true;
                    await repository.Put(stream, Retention);
                }
            }
            catch (FileNotFoundException ex)
            {
                // --- LSR content is missing (shouldn't happen)
                Warning(true, "M5014-10: stream " + StreamKey.To20String() + " content not found in LSR:", ex);
                error = ex.PreserveStackTrace();
            }
            catch (WebException ex)
            {
                Warning(true, "M5014-10: stream " + StreamKey.To20String() + " upload request rejected (" + ex.Status + ", " + (ex.Response as HttpWebResponse)?.StatusCode + "):", ex);
                error = ex.PreserveStackTrace();
            }
            catch (Exception ex)
            {
                Warning(true, "M4374-59: stream upload failed [" + ex.GetType().Name + "]:", ex);
                error = ex.PreserveStackTrace();
            }
            if (error != null)
            {
                // With NoThrow the task succeeds and the caller must check Result.Error. Otherwise
                // the exception faults Work and reaches SetComplete.
                if (NoThrow)
                {
                    Result.Error = error;
                }
                else
                {
                    throw error;
                }
            }
            else
            {
                Result.Success = true;
            }
        }

        private void WorkCompleted(Task task)
        {
            SetComplete(task.Exception);
        }
    }
}
