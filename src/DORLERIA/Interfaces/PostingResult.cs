using DORLERIA.Publications.Data;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// The outcome of sending, reading or recalling a posting.
    /// </summary>
    public class PostingResult
    {
        /// <summary>The publications written or recalled.</summary>
        public PublicationResultCollection PublicationResults { get; set; }

        /// <summary>Where the posting is found in the workspace.</summary>
        public string WorkspaceURI { get; set; }
    }
}
