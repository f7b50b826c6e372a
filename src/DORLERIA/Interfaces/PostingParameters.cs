namespace DORLERIA.Interfaces
{
    /// <summary>
    /// The parameters of a posting (a comment published on a publication).
    /// </summary>
    public class PostingParameters
    {
        /// <summary>The display name of the posting.</summary>
        public string DisplayName { get; set; }

        /// <summary>The identifier of the publication the posting was made in the context of, if any.</summary>
        public string ContextPublicationIdentifier { get; set; }
    }
}
