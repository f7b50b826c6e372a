/*
 * Renders a certificate collection as text for debugging, one certificate per line.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using DRATAVEL.Data;

namespace DRATAVEL.Extensions
{
    public static class CUBECertificateExtensions
    {
        /// <summary>
        /// Formats the argument to a string.
        /// </summary>
        public static string ToDebugString(this X509Certificate2Collection argument)
        {
            var builder = new StringBuilder();

            if (null != argument)
            {
                foreach (var cert in argument)
                {
                    // A line break goes only between entries, so an empty collection returns an
                    // empty string.
                    if (0 < builder.Length) builder.AppendLine();
                    // An asterisk marks a certificate holding a private key; the subject is padded
                    // to 36 characters.
                    builder.AppendFormat($"D4811-79: {cert.GetCertHashString()} {(cert.HasPrivateKey ? "*" : "-")} {cert.Subject.PadRight(36)}");
                }
            }
            else
            {
                // A null collection yields a fixed marker text instead of an exception.
                builder.Append("R5006-02:NullArgument");
            }

            return builder.ToString();
        }
    }
}
