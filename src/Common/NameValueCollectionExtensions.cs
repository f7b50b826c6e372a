using System.Collections.Specialized;
using System.Linq;

namespace Common
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// The attributes as a connection string: "name=value" joined by ';', in their order; a
        /// value holding ';', '=' or a quote is put in double quotes (doubled inside).
        /// </summary>
        public static string ToAttributeList(this NameValueCollection attributes)
        {
            return attributes.AllKeys
                .Where(key => key != null)
                .Select(key => key + "=" + QuoteAttribute(attributes[key]))
                .ToSeparatorList(";");
        }

        private static string QuoteAttribute(string value)
        {
            if (value == null || value.IndexOfAny(new[] { ';', '=', '"', '\'' }) < 0 && value.Trim() == value)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
