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
        /// <summary>
        /// Issued by another (subject and issuer differ): its name is vouched for by its issuer, so
        /// this is TrustedName, and a chain gives it its role (EndUser, DomainAuthority,
        /// ApplicationRoot).
        /// </summary>
        Chained = TrustedName,
        EndUser = 17,
        DomainAuthority = 33,
        ApplicationRoot = 49
    }
}
