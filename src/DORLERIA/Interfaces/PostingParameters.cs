namespace DORLERIA.Interfaces
{
    /// <summary>What a posting carries besides its content.</summary>
    public class PostingParameters
    {
        /// <summary>The posting's display name.</summary>
        public string DisplayName;
        /// <summary>The publication the comment is made in the context of (referenced as CommentContext).</summary>
        public string ContextPublicationIdentifier;
    }
}
