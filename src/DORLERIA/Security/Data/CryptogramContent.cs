namespace DORLERIA.Security.Data
{
    /// <summary>
    /// The plain content of a key cryptogram: the protection algorithm and its key material.
    /// </summary>
    public class CryptogramContent
    {
        public string Algorithm { get; set; }

        public byte[] KeyMaterial { get; set; }
    }
}
