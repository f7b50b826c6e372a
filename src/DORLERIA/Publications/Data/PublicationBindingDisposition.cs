namespace DORLERIA.Publications.Data
{
    public enum PublicationBindingDisposition
    {
        Unspecified = 0,
        Found,
        Generated,
        Published,
        Attached,
        Detached,
        Failed
    }
}
