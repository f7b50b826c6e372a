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
        /// <summary>Validated, not in the mount table yet: mounting adds it.</summary>
        ToBeAdded = 150,
        InMountTable = 170,
        /// <summary>The name validation gives a collection found in the mount table.</summary>
        AlreadyAdded = InMountTable,
        Mounted = 200,
        Failed = 500
    }
}
