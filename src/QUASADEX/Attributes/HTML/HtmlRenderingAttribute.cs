/*
 * Abstract root of the HTML rendering attributes; its protected constructor allows only subclass
 * instances.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  public abstract class HtmlRenderingAttribute : Attribute
  {
    protected HtmlRenderingAttribute()
      {
      }
    }
}
