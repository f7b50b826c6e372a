/*
 * Defines concrete element types under abstract block, flow, inline and metadata bases, and most
 * of them override TagName with a fixed lowercase tag. Table, Head, Title, Meta, Script and Body
 * have no override, so they take HtmlElement's default, which is built from the type name.
 * HtmlDocumentRoot returns the uppercase "HTML". The metadata types derive from
 * CloakingHtmlElement rather than directly from HtmlElement, and IndentedSection and
 * ClassTypeSection inherit the "section" tag from Section.
 */
using System;

namespace Common.Html.Elements
{
    public abstract class HtmlBlockElement : HtmlElement
    {
    }

    public abstract class HtmlFlowElement : HtmlBlockElement
    {
    }

    public abstract class HtmlInlineElement : HtmlElement
    {
    }

    public abstract class HtmlMetadataElement : CloakingHtmlElement
    {
    }

    public class HtmlDocumentRoot : HtmlElement
    {
        override public string TagName => "HTML";
    }

    public class Head : HtmlMetadataElement
    {
    }

    public class Title : HtmlMetadataElement
    {
    }

    public class Meta : HtmlMetadataElement
    {
    }

    public class Script : HtmlMetadataElement
    {
    }

    public class Body : HtmlBlockElement
    {
    }

    public class IndentedSection : Section
    {
    }

    public class ClassTypeSection : Section
    {
        /// <summary>
        /// Sets Class to the name of the given Type, or to the name of the argument's runtime type
        /// otherwise, so typeof(string) and "abc" both give "String". The argument must be
        /// non-null, because GetType is called on it when it is not a Type.
        /// </summary>
        public ClassTypeSection(object argument)
        {
            var type = argument as System.Type;
            if(type==null)
                type = argument.GetType();

            Class = type.Name;
        }
    }

    public class Heading : HtmlFlowElement
    {
        override public string TagName => "h1";
    }

    public class Paragraph : HtmlFlowElement
    {
        override public string TagName => "p";
    }

    public class Table : HtmlFlowElement
    {
    }

    public class Row : HtmlBlockElement
    {
        override public string TagName => "tr";
    }

    public class Cell : HtmlBlockElement
    {
        override public string TagName => "td";
    }

    public class HeaderCell : Cell
    {
        /// <summary>
        /// HeaderCell derives from Cell, so any check for Cell also matches header cells.
        /// </summary>
        override public string TagName => "th";
    }

    public class Preformatted : HtmlBlockElement
    {
        override public string TagName => "pre";
    }

    public class UnorderedList : HtmlFlowElement
    {
        override public string TagName => "ul";
    }

    public class ListItem : HtmlBlockElement
    {
        override public string TagName => "li";
    }

    public class Span : HtmlInlineElement
    {
        override public string TagName => "span";
    }

    public class Bold : HtmlInlineElement
    {
        override public string TagName => "b";
    }

    public class Image : HtmlInlineElement
    {
        override public string TagName => "img";
    }

    public class LineBreak : HtmlInlineElement
    {
        override public string TagName => "br";
    }

    public class Code : HtmlInlineElement
    {
        override public string TagName => "code";
    }

    public class Div : HtmlBlockElement
    {
        override public string TagName => "div";
    }

    public class Section : HtmlFlowElement
    {
        override public string TagName => "section";
    }
}
