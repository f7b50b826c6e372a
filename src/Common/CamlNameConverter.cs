using System;
using System.Collections.Generic;


namespace Common {

    ///<summary>Converts CamelCase names to the_form caml names.</summary>
    public class CamlNameConverter {

        /// <summary>Gets or sets a collection of suffix strings to remove from a CamelCase name during conversion.</summary>
        /// <remarks>The suffixes are searched sequentially from lowest to highest array position, so the longest matchable string is required to be at a lesser position than any of its substrings, to cause the longest substring to be removed.</remarks>
        public ICollection<string> TrimSuffixes { get { return _suffixes; } }

        /// <summary>
        /// Returns this for chaining. The order of calls sets the order in which suffixes are
        /// tried.
        /// </summary>
        public CamlNameConverter WithSuffix(string suffix) {
            TrimSuffixes.Add(suffix);
            return this;
        }

        public string[] ToCamlElements(string s) {
            String caml = RemoveSuffix(s);
            List<string> elements = new List<string>();
            int begin = 0;
            int length = caml.Length;
            bool last = false;
            // The loop runs one past the end and uses 'Z' as a sentinel capital, so the last
            // element is flushed.
            for (int i = 0; i <= length; i++) {
                char c = (i < length) ? caml[i] : 'Z';
                if (Char.IsUpper(c)) {
                    // A split happens only when the pending element has at least 2 characters and
                    // the previous character was lowercase; at the end, the pending element is
                    // always flushed unless it is a lone first character. So "HttpServer" gives
                    // ["http","server"], "XMLReader" gives ["xmlreader"], and "A" or "" give no
                    // elements.
                    if (((begin + 1 < i) && ((false == last) || (i == length))) || ((i == length) && (0 < begin) && (begin < i))) {
                        string element = caml.Substring(begin, i - begin).ToLower();
                        elements.Add(element);
                        begin = i;
                    }
                    last = true;
                }
                else {
                    last = false;
                }
            }
            return elements.ToArray();
        }
        private string RemoveSuffix(string caml) {
            // Only the first matching suffix in insertion order is removed, and only once.
            foreach (string s in TrimSuffixes) {
                if (caml.EndsWith(s)) {
                    return caml.TrimSuffix(s);
                }
            }
            return caml;
        }

        List<string> _suffixes = new List<string>();
    }
}
