/*
 * Takes a user name from a certificate: the first rfc822 or DNS subject alternative name, or else
 * a principal name converted from the subject DN.
 */
using Security.X500;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    public static class X509ToUserNameConverter
    {
        public static string ExtractUserName(this X509Certificate2 c)
        {
            // ToList runs the lazy enumeration once, so Count and First see the same names.
            var sans = c.GetSubjectAlternateNames().ToList();

            if (sans.Count == 0)
            {
                var dn = new DistinguishedName(c.SubjectName.RawData);
                sans.Add(Converters.DistinguishedNameConverter.ConvertToPrincipalName(dn));
            }

            if (sans.Count == 0)
                throw new ArgumentException($"R5087-17: unable to extract username from X.509 certificate.");

            // SAN order decides the result, so an e-mail name listed before a DNS name wins.
            return sans.First();
        }

        public static IEnumerable<string> GetSubjectAlternateNames(this X509Certificate2 c)
        {
            foreach (var extension in c.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "2.5.29.17"))
            {
                var san = BERNode.Parse(extension.RawData);

                // Only the [1] and [2] kinds are returned, as UTF-8 text; other GeneralName kinds
                // are skipped.
                foreach (var node in san.Nodes)
                {
                    // [1] RFC822-NAME
                    if (node.Tag == UniversalTags.CS1P)
                        yield return node.GetUTF8String();

                    // [2] DNS-NAME
                    else if (node.Tag == UniversalTags.CS2P)
                        yield return node.GetUTF8String();
                }
            }
        }
    }
}
