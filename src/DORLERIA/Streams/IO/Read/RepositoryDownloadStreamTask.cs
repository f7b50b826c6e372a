/*
 * Downloads one stream, named by its key, from a single remote repository as a task. Begin starts
 * the asynchronous download and marks the task complete in a continuation. The download asks the
 * repository's async stream service for the key under the given security context. An error is
 * logged as a warning that includes the key and the quoted location, and the returned stream is
 * disposed in the finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using DORLERIA.Streams.Abstract;
using Common;
using DORLERIA.Extensions;
using Security.Context;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryDownloadStreamTask : RepositoryReadTask
    {
        public RepositoryDownloadStreamTask(IRepositoryLocator repository, byte[] streamkey, ISecurityContext security = null)
        {
            Check(!repository.IsLocalRepository(), "E4313-08: remote repository required.");
            this.Repository = repository;
            this.StreamKey = streamkey;
            this.Security = security;
        }

        protected IRepositoryLocator Repository { get; }

        protected byte[] StreamKey { get; }

        protected ISecurityContext Security { get; }

        public override void Begin()
        {
            DownloadAsync().ContinueWith((t) => this.SetComplete(t.Exception));
        }

        private async Task DownloadAsync()
        {
            Stream content = null;

            try
            {
                Repository.GetRepositoryService<IStreamRepositoryAsync>(
                    out IStreamRepositoryAsync repository, Security);

                content = await repository.Get(StreamKey);
                return;
            }
            catch (Exception oops)
            {
                Warning(ShowWarnings,
                    "W5015-16: stream " + StreamKey.To20String() +
                    " repository " + this.Repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                    " download error:",
                    oops);
            }
            finally
            {
                // content is still null if the service lookup or Get throws, which is why the
                // dispose is null-conditional.
                content?.Dispose();
            }
        }

        private void DownloadCompleted(Task task)
        {
            SetComplete(task.Exception);
        }

        private void DownloadSynchronous()
        {
            IStreamRepository repository = Manager.GetStreamRepository(Repository);
            repository.Get(StreamKey);
        }
    }
}
