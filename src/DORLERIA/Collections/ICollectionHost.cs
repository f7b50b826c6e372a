namespace DORLERIA.Collections
{
    /// <summary>What hosts a collection in a workspace, as the mount table records it.</summary>
    public interface ICollectionHost
    {
        /// <summary>The URI of the hosted collection.</summary>
        string CollectionURI { get; }
    }
}
