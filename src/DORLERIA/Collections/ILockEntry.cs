namespace DORLERIA.Collections
{
    /// <summary>The locks of one path of the workspace.</summary>
    public interface ILockEntry
    {
        /// <summary>The locked path.</summary>
        string Path { get; }
    }
}
