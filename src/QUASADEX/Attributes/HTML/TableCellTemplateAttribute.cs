/*
 * Rendering attribute that carries one template string for a table cell, stored read-only as
 * given.
 */
namespace QUASADEX.Attributes.HTML
{
  public class TableCellTemplateAttribute : HtmlRenderingAttribute
  {
    public readonly string Template;

    public TableCellTemplateAttribute(string template)
      {
      Template=template;
      }
    }
}
