using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Changes;
using Security.Context;

namespace DORLERIA.Interfaces
{
    /// <summary>Sends, lists and recalls the postings (comment publications) made on publications.</summary>
    public interface IPostingManager : IDisposable
    {
        /// <summary>Publishes a change-set as a posting on the publication of <paramref name="manifest"/>.</summary>
        Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext actor = null, PostingParameters parameters = null, IEnumerable<string> additionalrepositories = null);
        /// <summary>The postings made on the publication of <paramref name="manifest"/>.</summary>
        Task<PostingResult[]> ReadPostings(IPublicationManifest manifest, ISecurityContext actor = null, IEnumerable<string> additionalrepositories = null);
        /// <summary>Recalls the posting of <paramref name="manifest"/>.</summary>
        Task<PostingResult> RecallPosting(IPublicationManifest manifest, ISecurityContext actor = null);
    }
}
