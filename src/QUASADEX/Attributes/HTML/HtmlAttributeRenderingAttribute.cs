/*
 * A rendering attribute that holds only a name, fixed at construction and read-only afterwards;
 * the static variant builds on it by adding a value.
 */
namespace QUASADEX.Attributes.HTML
{
  public class HtmlAttributeRenderingAttribute : HtmlRenderingAttribute
  {
    private readonly string _name;
    public string Name => _name;

    public HtmlAttributeRenderingAttribute(string name)
      {
      _name=name;
      }
    }
}
