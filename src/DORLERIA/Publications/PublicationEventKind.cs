namespace DORLERIA.Publications
{
    public enum PublicationEventKind
    {
        Mounted = 0,
        UnMounted,
        Honored
    }
}
