namespace DORLERIA.Changes
{
    public enum ChangeDisposition
    {
        unmodified = 0,
        Inserted,
        added = Inserted,
        Modified,
        modified = Modified,
        deleted,
        history
    }
}
