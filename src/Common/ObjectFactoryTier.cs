namespace Common
{
    /// <summary>
    /// The tier an object factory implementation is meant for.
    /// </summary>
    public enum ObjectFactoryTier
    {
        developer,
    }
}
