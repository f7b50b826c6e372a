namespace DORLERIA.Publications
{
    public enum SignatureDisposition
    {
        Unvalidated = 0,
        NotPresent,
        Valid,
        Rejected,
        Failed
    }
}
