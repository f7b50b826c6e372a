using DORLERIA.Publications.Data;

namespace DORLERIA.Interfaces
{
    /// <summary>The outcome of a posting action, or one posting found.</summary>
    public class PostingResult
    {
        /// <summary>The publications made or recalled.</summary>
        public PublicationResultCollection PublicationResults;
        /// <summary>Where the posting stands in the workspace.</summary>
        public string WorkspaceURI;
    }
}
