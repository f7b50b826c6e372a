/*
 * Tests whether an element's Class lists a given class name.
 */
using System.Linq;

namespace Common.Html
{
    public static class HtmlElementExtensions
    {
        /// <summary>
        /// Splits Class on single spaces and matches case-sensitively; a null Class gives false.
        /// </summary>
        public static bool HasClass(this HtmlElement element, string classname)
        {
            var HasClass = false;
            if (element.Class != null)
                HasClass = element.Class.Split(' ').Contains(classname);

            return HasClass;
        }
    }
}
