namespace DORLERIA.Changes
{
    public enum ChangeDisposition
    {
        unmodified = 0,
        none = unmodified,
        Inserted,
        added = Inserted,
        Modified,
        modified = Modified,
        deleted,
        history
    }
}
