namespace BRIVOTEC.Consensus.Abstract
{
    /// <summary>
    /// Where stored content can be fetched: a storage node, or a collection of locators.
    /// </summary>
    public interface IContentLocator
    {
    }
}
