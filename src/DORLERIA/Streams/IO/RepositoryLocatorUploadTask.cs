/*
 * Uploads to a single repository the streams named by its stream locators, skipping any stream the
 * repository already holds. The work runs on the thread pool. First it expands the locators into
 * stream keys. Then it makes one Head call per key to filter them. Finally it reads each remaining
 * stream from the local stream cache and puts it into the target repository. The task completes
 * with the fault of that work, or with null on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Common;
using DORLERIA.Streams.Diagnostics;
using Security;
using Security.Context;
using Security.Streams;

namespace DORLERIA.Streams.IO
{
    public class RepositoryLocatorUploadTask : RepositoryTask<RepositoryUploadResult>
    {
        public RepositoryLocatorUploadTask(IRepositoryLocator repository) : base()
        {
            Repository = repository;
            Locators = new List<IStreamLocator>();
            // The stream repository is resolved through Manager only on first use and is reused
            // afterwards.
            _streamrepository = new Lazy<IStreamRepository>(() => Manager.GetStreamRepository(Repository));
        }

        public RepositoryLocatorUploadTask(IRepositoryLocator repository, IStreamLocator locator) : this(repository)
        {
            Locators.Add(locator);
        }

        protected List<IStreamLocator> Locators { get; }
        
        protected IRepositoryLocator Repository { get; }

        protected IStreamRepository StreamRepository
        {
            get { return _streamrepository.Value; }
        }

        protected override void OnStart()
        {
            // Task.Exception is null when Work succeeds, so the task completes with no error. When
            // Work throws, the task completes with the aggregated exception.
            Task.Run(Work).ContinueWith(t => SetComplete(t.Exception));
        }

        private void Work()
        {
            // --- streams to be uploaded...
            var candidates = new LocatorEnumerator().WithLocators(Locators).GetRepositoryStreams().Select(e => e.StreamKey).ToArray();
            // Filters to the keys the target lacks. For example, three keys of which one is
            // already stored leaves two keys to upload.
            candidates = MultiHead(candidates).ToArray();
            foreach (var streamkey in candidates)
            {
                // Each cached stream is disposed after its Put. An exception from Get or Put ends
                // the loop, and the remaining keys are not uploaded.
                using (var data = Manager.LocalStreamCache.Get(streamkey))
                {
                    StreamRepository.Put(data);
                }
            }
        }

        private IEnumerable<byte[]> MultiHead(IEnumerable<byte[]> arguments)
        {
            var result = new List<byte[]>();
            foreach (var e in arguments)
            {
                // Each key is checked with its own Head call, one after another.
                if (!StreamRepository.Head(e))
                {
                    result.Add(e);
                }
            }
            return result;
        }

        private readonly Lazy<IStreamRepository> _streamrepository;
    }
}
