/*
 * Names, as a string, another property to serve as the link reference for a field or property
 * cell; the name is kept exactly as given.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class HtmlCellLinkAttribute : HtmlRenderingAttribute
  {
    public string ReferencePropertyName { get; private set; }

    public HtmlCellLinkAttribute(string referencepropertyname)
      {
      ReferencePropertyName=referencepropertyname;
      }
    }
}
