namespace DORLERIA.Changes
{
    /// <summary>The author of a change set, written into the change set by name.</summary>
    public interface IChangeSetAuthor
    {
        string Name { get; }
    }
}
