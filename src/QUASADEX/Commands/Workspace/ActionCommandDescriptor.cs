/*
 * Fluent builders for action command descriptors and action menu lists. Each With method changes
 * the instance and returns it, so calls chain. List fields start null and are created on the first
 * add.
 */
using QUASADEX.Attributes;
using QUASADEX.Language.Syntax;
using System.Collections;
using System.Collections.Generic;

namespace QUASADEX.Commands.Workspace
{
    [HtmlConverter("WorkspaceRenderingToHtmlConverter")]
    public class ActionCommandDescriptor
    {
        public string Identifier;
        public string[] MenuPath;
        public ActionCommandPresentation Presentation;
        public string Type;
        public string Text;
        public string Icon;
        public object Header;
        public object Description;
        public double Priority;
        public List<KeyValuePairSyntax> Parameters;

        public string DebugTag;

        public ActionCommandDescriptor WithPresentation(ActionCommandPresentation flags)
        {
            // Flags are ORed in, so repeated calls add presentation bits rather than replace them;
            // clearing a flag needs direct assignment.
            Presentation |= flags;
            return this;
        }

        public ActionCommandDescriptor WithContent(object content)
        {
            // The content is stored in Header; there is no separate content field.
            Header = content;
            return this;
        }

        public ActionCommandDescriptor WithParameter(string name, string value)
        {
            // Parameters keep insertion order, and a repeated name is added again rather than
            // replaced.
            Parameters = Parameters ?? new List<KeyValuePairSyntax>();
            Parameters.Add(new KeyValuePairSyntax(name, value));
            return this;
        }

        public ActionCommandDescriptor WithIdentifier(string id)
        {
            Identifier = id;
            return this;
        }

        public ActionCommandDescriptor WithPriority(double priority)
        {
            Priority = priority;
            return this;
        }

        public ActionCommandDescriptor WithDescription(object description)
        {
            Description = description;
            return this;
        }
    }

    public class ActionMenuCommandList
    {
        public string Identifier;
        public object Header;
        public List<object> Items;

        public ActionMenuCommandList WithItem(object argument)
        {
            // A null argument is ignored, so Items stays null if only nulls are ever passed.
            if (argument != null)
            {
                Items = Items ?? new List<object>();
                Items.Add(argument);
            }
            return this;
        }

        public ActionMenuCommandList WithItems(IEnumerable<object> arguments)
        {
            // A null sequence is ignored, but unlike WithItem, null elements inside a non-null
            // sequence are added as they are.
            if (arguments != null)
            {
                Items = Items ?? new List<object>();
                Items.AddRange(arguments);
            }
            return this;
        }
    }
}
