namespace Applications.Chat.Data
{
    /// <summary>
    /// Values rise through the stages up to Mounted. The gaps leave room for stages in between, and
    /// Failed is the largest.
    /// </summary>
    public enum CollectionDisposition
    {
        Unspecified = 0,
        ParametersValidated = 100,
        InMountTable = 170,
        Mounted = 200,
        Failed = 500
    }
}
