namespace DORLERIA.Namespaces
{
    /// <summary>Changes of a namespace, reported as they happen.</summary>
    public interface INamespaceEvents
    {
        /// <summary>A node was inserted.</summary>
        event NamespaceEventHandler Inserted;
        /// <summary>A write completed.</summary>
        event NamespaceEventHandler Completed;
        /// <summary>An attribute was set.</summary>
        event NamespaceEventHandler AttributeSet;
        /// <summary>An attribute was deleted.</summary>
        event NamespaceEventHandler AttributeDeleted;
        /// <summary>A manifest file changed.</summary>
        event NamespaceEventHandler ManifestChanged;
    }
}
