/*
 * Holds a settable class name for data rows and implements the shared class-name interface, as the
 * header-row and table variants do.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  public class HtmlDataRowClassNameAttribute : Attribute, IHtmlClassNameAttribute
  {
    public string ClassName { get; set; }

    public HtmlDataRowClassNameAttribute(string name)
      {
      ClassName=name;
      }
    }
}
