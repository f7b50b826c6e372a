/*
 * Attaches XML namespace URI strings to a class; AllowMultiple lets one class carry several.
 */
using System;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
  public class XmlNamespaceURIAttribute : Attribute
  {
    public readonly String URI;

    public XmlNamespaceURIAttribute(string uri)
      {
      URI=uri;
      }
  }
}
