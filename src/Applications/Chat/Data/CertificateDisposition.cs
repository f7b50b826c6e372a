namespace Applications.Chat.Data
{
    /// <summary>
    /// Unspecified and SelfSigned share the value 0, so they cannot be told apart at run time.
    /// ToString gives one name for both.
    /// </summary>
    public enum CertificateDisposition
    {
        Unspecified = 0,
        SelfSigned = 0,
        TrustedName = 1,
        EndUser = 17,
        DomainAuthority = 33,
        ApplicationRoot = 49
    }
}
