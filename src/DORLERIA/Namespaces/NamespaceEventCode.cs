namespace DORLERIA.Namespaces
{
    public enum NamespaceEventCode
    {
        NotifyChange = 0,
        Inserted,
        Completed,
        AttributeSet,
        AttributeDelete,
        CollectionMounted,
        CollectionUnMounted,
        ManifestChanged
    }
}
