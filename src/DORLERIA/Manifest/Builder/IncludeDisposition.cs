namespace DORLERIA.Manifest.Builder
{
    public enum IncludeDisposition
    {
        Unspecified = 0,
        Inline,
        Attachment,
        MainContent
    }
}
