/*
 * Marks a field or property with one horizontal alignment value, set once in the constructor; the
 * usage declaration limits it to fields and properties.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class HtmlCellContentAlignmentAttribute : HtmlRenderingAttribute
  {
    public HorizontalContentAlignment HorizontalAlignment { get; }

    public HtmlCellContentAlignmentAttribute(HorizontalContentAlignment alignment)
      {
      HorizontalAlignment=alignment;
      }
    }
}
