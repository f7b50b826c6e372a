using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Changes;
using Security.Context;

namespace DORLERIA.Interfaces
{
    /// <summary>Posts, lists and recalls comments on a publication.</summary>
    public interface IPostingManager : IDisposable
    {
        /// <summary>Publishes a change set as a comment on the manifest's publication.</summary>
        Task<PostingResult> SendPosting(IPublicationManifest manifest, ChangeSet cset, ISecurityContext actor = null, PostingParameters parameters = null, IEnumerable<string> additionalrepositories = null);
        /// <summary>The comments posted on the manifest's publication.</summary>
        Task<PostingResult[]> ReadPostings(IPublicationManifest manifest, ISecurityContext actor = null, IEnumerable<string> additionalrepositories = null);
        /// <summary>Recalls the publications of a posting.</summary>
        Task<PostingResult> RecallPosting(IPublicationManifest manifest, ISecurityContext actor = null);
    }
}
