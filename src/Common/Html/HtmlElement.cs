/*
 * The base class for elements. By default the tag name comes from the type name, passed through
 * TrimSuffix("Element") and lowercased. The attribute set is built once, on the first read of
 * Attributes, from GetAttributes followed by AdditionalAttributes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Html
{
    public abstract class HtmlElement
    {
        private readonly System.Lazy<Dictionary<string, string>> _attributes;

        virtual public string TagName => GetType().Name.TrimSuffix("Element").ToLower();
        public string ID { get; set; }
        virtual public string Class { get; set; }
        public object Color { get; set; }

        public IEnumerable<KeyValuePair<string, string>> Attributes => _attributes.Value;
        public IEnumerable<KeyValuePair<string, string>> AdditionalAttributes { get; set; }

        public HtmlElement()
        {
            // The Lazy caches its result, so changes to ID, Class or AdditionalAttributes made
            // after the first Attributes read are not reflected.
            _attributes = new System.Lazy<Dictionary<string, string>>(CollectAttributes);
        }

        public HtmlElement WithAttribute(string name, string value)
        {
            // Union drops only identical key-value pairs, so a repeated name with a new value is
            // kept and wins in CollectAttributes; for example, setting x=1 and then x=2 yields
            // x=2.
            AdditionalAttributes = (AdditionalAttributes??new KeyValuePair<string, string>[0]).Union(new[] { new KeyValuePair<string, string>(name, value) });
            return this;
        }

        protected virtual IEnumerable<KeyValuePair<string, string>> GetAttributes()
        {
            if (!string.IsNullOrWhiteSpace(ID))
                yield return new KeyValuePair<string, string>("id", ID);

            if (!string.IsNullOrWhiteSpace(Class))
                yield return new KeyValuePair<string, string>("class", Class);
        }

        private Dictionary<string, string> CollectAttributes()
        {
            var cross = GetAttributes();
            if (AdditionalAttributes != null)
                cross = cross.Concat(AdditionalAttributes);

            var dictionary = new Dictionary<string, string>();
            // A later entry overwrites an earlier one with the same key, so AdditionalAttributes
            // override the id and class that GetAttributes yields.
            foreach (var kvp in cross) 
                dictionary[kvp.Key] = kvp.Value;

            return dictionary;
        }
    }
}
