using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    /// <summary>
    /// The namespace at the root of a chain of namespaces: it sees each change before it is
    /// written and raises the events of a completed write for the whole chain.
    /// </summary>
    public interface IRootNamespace
    {
        void BeforeWriteChange(IWriteContext argument);
        void TriggerInserted(ChangeSet output);
        void TriggerCompleted(ChangeSet output);
    }
}
