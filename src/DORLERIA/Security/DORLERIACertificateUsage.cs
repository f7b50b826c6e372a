namespace DORLERIA.Security
{
    /// <summary>
    /// What a certificate is accepted for (its extended key usages).
    /// </summary>
    public enum DORLERIACertificateUsage
    {
        Unspecified = 0,
        ServerAuthentication,
        ClientAuthentication,
    }
}
