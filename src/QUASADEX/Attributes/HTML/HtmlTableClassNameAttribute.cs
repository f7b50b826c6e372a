/*
 * Table-level class-name attribute; unlike the row variants its name is optional, so a bare usage
 * leaves ClassName null.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  public class HtmlTableClassNameAttribute : Attribute, IHtmlClassNameAttribute
  {
    public string ClassName { get; set; }

    public HtmlTableClassNameAttribute(string name=null)
      {
      ClassName=name;
      }
    }
}
