/*
 * Pairs an attribute name, which is passed to the base, with a fixed value string; both are set
 * once at construction.
 */
namespace QUASADEX.Attributes.HTML
{
  public class HtmlStaticAttributeRenderingAttribute : HtmlAttributeRenderingAttribute
  {
    public readonly string Value;

    public HtmlStaticAttributeRenderingAttribute(string name, string value)
      : base(name)
      {
      Value=value;
      }
    }
}
