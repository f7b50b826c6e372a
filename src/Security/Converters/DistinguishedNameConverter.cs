using Security.X500;

namespace Security.Converters
{
    /// <summary>
    /// Names a principal after a distinguished name.
    /// </summary>
    public static class DistinguishedNameConverter
    {
        /// <summary>
        /// The e-mail address of the name where it has one, else its common name; null where it has neither.
        /// </summary>
        public static string ConvertToPrincipalName(DistinguishedName dn)
        {
            if (dn == null)
            {
                return null;
            }
            return dn.GetFirstOccurenceOf("E") ?? dn.GetFirstOccurenceOf("CN");
        }
    }
}
