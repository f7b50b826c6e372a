/*
 * Stores a link location and an optional parameter string, null when omitted, as a wrapper-kind
 * HTML rendering attribute.
 */
namespace QUASADEX.Attributes.HTML
{
  public class HtmlActionLinkAttribute : HtmlWrapperRenderingAttribute
  {
    public readonly string Location;
    public readonly string Parameter;

    public HtmlActionLinkAttribute(string uri, string parameter=null)
      {
      Location=uri;
      Parameter=parameter;
      }
    }
}
