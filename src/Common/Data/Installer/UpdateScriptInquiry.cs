/*
 * Finds the upgrade scripts in a schema template whose Name, PreviousVersion and NewVersion
 * attributes all match, and joins their text.
 */
using System.Linq;
using System.Xml;

namespace Common.Data.Installer {
    internal static class UpdateScriptInquiry {
        public static string TryGetUpdateScript(SqlSchemaTemplate template, string name, string currentversion, string upgradeversion) {
            // Each value goes through StringExtensions.Quote with the SingleQuoteEscapeDuplicate
            // format before it is placed in the XPath predicate. The leading * matches only direct
            // children of each document's root element.
            var xpath = "*[@Name=" + StringExtensions.Quote(name, QuoteFormat.SingleQuoteEscapeDuplicate)
                        + " and @PreviousVersion=" + StringExtensions.Quote(currentversion, QuoteFormat.SingleQuoteEscapeDuplicate)
                        + " and @NewVersion=" + StringExtensions.Quote(upgradeversion, QuoteFormat.SingleQuoteEscapeDuplicate)
                        + "]";
            var scripts = template.Documents
                .Select(document => document.DocumentElement)
                .SelectMany(root => root.SelectNodes(xpath).OfType<XmlElement>())
                .Select(element => element.InnerText)
                .ToList();
            // Scripts from all documents are joined in document order, with a separator comment
            // line between them. When nothing matches, the result is null rather than an empty
            // string.
            return scripts.Any() ? StringExtensions.ToSeparatorList(scripts, "\n-- element separator\n") : null;
        }
    }
}
