namespace Security.KeyStores
{
    /// <summary>
    /// Marks key persistence states in which the key is being loaded from the catalog: changes are not
    /// queued for the catalog.
    /// </summary>
    public interface IKeyStateLoading
    {
    }
}
