namespace Common.Html.Elements
{
    public class Hyperlink : HtmlInlineElement
    {
        override public string TagName => "a";
    }
}
