/*
 * Extension helpers that reach a certificate's key and validation through its service lookups, and
 * that render a multi-line debug description.
 */
using Common;
using Common.Tokenization;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using System;

namespace Security
{
    /// <summary>
    ///  Extensions to common certificate interface <see cref="ICertificate"/>.
    /// </summary>
    public static class ICertificateExtensions
    {
        public static Key GetPublicKey(this ICertificate p) => p.GetService<ICertificateKey>().GetKey();
        public static Key[] Validate(this ICertificate c, IServiceProvider p) => c.GetService<ICertificateValidation>().Validate(p);
        public static String ToDebugString(this ICertificate c)
        {
            TokenWriter tw = new TokenWriter();
            tw.Write($"M2197-26: certificate [{c.GetType().Name}]");
            // Only ECIC certificates get detail: one indented line per chain entry with its UPN
            // padded to 40 characters and its key ID, followed by its constraints indented one
            // level further.
            if (c is IECICertificate ec)
            {
                Int32 i = 0;
                var cc = ec.Chain;
                var kk = ec.GetChainKeys();
                tw.Indent();
                foreach (var entry in cc)
                {
                    tw.WriteLine();
                    tw.Write(entry.UPN.PadRight(40));
                    tw.WriteSpace();
                    // Entries and keys are paired by position, so GetChainKeys must return at
                    // least as many keys as there are chain entries, in the same order.
                    tw.Write(kk[i++].ID.To20String());
                    tw.Indent();
                    foreach (var constraint in entry.Constraints)
                    {
                        tw.WriteLine();
                        tw.Write($"- {constraint}");
                    }
                    tw.UnIndent();
                }
                tw.UnIndent();
            }
            return tw.Text;
        }
    }
}
