namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Exported credential content (PKCS#12) and the password that opens it.
    /// </summary>
    public class SecurityImportParameters
    {
        public byte[] Content { get; set; }

        public string Password { get; set; }
    }
}
