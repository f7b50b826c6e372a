/*
 * Base for condition lists, holding an ordered list of child elements that subclasses fill
 * directly through the protected field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Communication.Server.DAV.Conditions.Elements
{
    public abstract class ConditionList : ConditionListElement
    {
        public IEnumerable<ConditionElement> Elements {
            get { return _elements; }
        }

        public bool IsEmpty {
            get { return !_elements.Any(); }
        }

        protected List<ConditionElement> _elements = new List<ConditionElement>();

        protected ConditionList()
        {}

        /// <summary>
        /// Indents by depth spaces, then recurses into each child at depth+1, one line per child.
        /// </summary>
        public override string ToDebugString(int depth = 0)
        {
            var pre = new String (' ', depth);
            var sb = new StringBuilder();
            sb.Append (pre + "[" + ToString() + "]");
            foreach (var element in Elements) {
                sb.AppendLine();
                sb.Append (element.ToDebugString ( depth + 1 ));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used to itterate only the SimpleConditionListElements, skipping unneeded levels
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ConditionElement> GetAll()
        {
            // Nested lists are flattened depth-first: for children {x, list{y, list{z}}} the
            // sequence is x, y, z, and list nodes themselves are never yielded.
            foreach (var element in _elements)
            {
                if(element is ConditionList list) {
                    foreach(var item in list.GetAll())
                        yield return item;
                }
                else
                    yield return element;
            }
        }

    }
}
