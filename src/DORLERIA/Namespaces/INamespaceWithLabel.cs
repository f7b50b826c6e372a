namespace DORLERIA.Namespaces
{
    /// <summary>A namespace known by a label (used in logs and in its identifier).</summary>
    public interface INamespaceWithLabel
    {
        string Label { get; }
    }
}
