/*
 * Header-row counterpart of the data-row class-name attribute: one settable class name, reachable
 * through the shared class-name interface.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  public class HtmlHeaderRowClassNameAttribute : Attribute, IHtmlClassNameAttribute
  {
    public string ClassName { get; set; }

    public HtmlHeaderRowClassNameAttribute(string name)
      {
      ClassName=name;
      }
    }
}
