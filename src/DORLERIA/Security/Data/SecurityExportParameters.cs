namespace DORLERIA.Security.Data
{
    /// <summary>
    /// How a credential is exported for a transfer: the password (a string or an IPasswordHandle) that protects the content.
    /// </summary>
    public class SecurityExportParameters
    {
        public string UserName { get; set; }

        public object Password { get; set; }
    }
}
