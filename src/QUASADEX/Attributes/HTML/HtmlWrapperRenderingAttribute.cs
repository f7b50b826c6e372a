/*
 * Abstract intermediate kind that groups the wrapper-style rendering attributes, such as the
 * action-link and cell-wrapper ones.
 */
namespace QUASADEX.Attributes.HTML
{
  public abstract class HtmlWrapperRenderingAttribute : HtmlRenderingAttribute
  {
    protected HtmlWrapperRenderingAttribute()
      {
      }
    }
}
