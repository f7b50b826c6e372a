namespace Security.ECIC
{
    /// <summary>
    /// How far an ECIC certificate got: built or read, its chain keys computed, or also its acceptance
    /// signature (by the certified key) verified.
    /// </summary>
    public enum ECICertificateDisposition
    {
        Unvalidated,
        Validated,
        Accepted,
    }
}
