using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using DORLERIA.Attributes;

namespace DORLERIA.Content
{
    /// <summary>
    /// Creates structured content from its XML element: each StructuredContent class is found by
    /// the const TagName it declares.
    /// </summary>
    public static class ContentFactory
    {
        private static readonly object _sync = new object();
        private static Dictionary<string, Type> _types;

        /// <summary>
        /// Registers every StructuredContent class of this assembly under its tag name; later
        /// calls do nothing.
        /// </summary>
        public static void Initialize()
        {
            lock (_sync)
            {
                if (_types != null)
                {
                    return;
                }

                var types = new Dictionary<string, Type>();

                foreach (var t in typeof(StructuredContent).Assembly.GetTypes()
                                    .Where(e => !e.IsAbstract && typeof(StructuredContent).IsAssignableFrom(e)))
                {
                    var field = t.GetField("TagName", BindingFlags.Public | BindingFlags.Static);

                    if (field != null && field.IsLiteral && field.GetRawConstantValue() is string tag)
                    {
                        types[tag] = t;
                    }
                }

                _types = types;
            }
        }

        /// <summary>
        /// Reads the content element the reader stands on into a new instance of the class that
        /// declares its tag name.
        /// </summary>
        public static object Load(XmlReader reader)
        {
            Initialize();

            reader.MoveToContent();

            if (!_types.TryGetValue(reader.LocalName, out Type type))
            {
                throw new XmlException("E2135-31: DORLERIA content element [" + reader.LocalName + "] is not known.");
            }

            var content = (StructuredContent)Activator.CreateInstance(type);
            content.ReadXml(reader);
            return content;
        }
    }
}
