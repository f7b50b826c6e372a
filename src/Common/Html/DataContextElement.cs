/*
 * Wraps another element so that it renders with the same tag name and the wrapped element's
 * attributes, adds the class "DataContext" to the wrapped element's class, and adds optional
 * data-context-uri and data-path attributes. Both constructors compute Class once, so a later
 * change to the wrapped element's Class is not picked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Html
{
    public class DataContextElement : HtmlElement
    {
        private readonly HtmlElement _element;
        private readonly string _dcuri;
        private readonly string _rpath;

        override public string TagName => _element.TagName;

        public DataContextElement(string uri, HtmlElement element)
        {
            _element = element;
            _dcuri = uri;

            Class = new[] { "DataContext", _element.Class }.ToSeparatorList();
        }

        public DataContextElement(HtmlElement element, string dcuri, string[] rpath)
        {
            _element = element ?? throw new ArgumentNullException();

            _dcuri = dcuri;
            _rpath = rpath?.ToPath();

            Class = new[] { "DataContext", _element.Class }.ToSeparatorList();
        }

        /// <summary>
        /// HtmlElement collects these pairs into a dictionary in which a later key overwrites an
        /// earlier one, so the order matters. The wrapped element's class is skipped so that the
        /// combined class survives, and the data attributes come last.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> GetAttributes()
        {
            foreach (var kvp in base.GetAttributes())
                yield return kvp;

            foreach (var kvp in _element.Attributes.Where(u => u.Key != "class"))
                yield return kvp;

            if (_dcuri != null)
                yield return new KeyValuePair<string, string>("data-context-uri", _dcuri);

            if (_rpath != null)
                yield return new KeyValuePair<string, string>("data-path", _rpath);
        }
    }
}
