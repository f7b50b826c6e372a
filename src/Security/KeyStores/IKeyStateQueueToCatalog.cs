namespace Security.KeyStores
{
    /// <summary>
    /// Marks key persistence states that put the key in the store's catalog update queue.
    /// </summary>
    public interface IKeyStateQueueToCatalog
    {
    }
}
