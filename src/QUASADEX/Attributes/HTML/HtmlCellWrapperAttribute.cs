/*
 * Gives a field or property an element tag and a class name to wrap its cell in; AllowMultiple
 * lets several be stacked on one member.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
  public class HtmlCellWrapperAttribute : HtmlWrapperRenderingAttribute
  {
    public readonly string ElementTag;
    public readonly string ClassName;

    public HtmlCellWrapperAttribute(string elementTag, string className)
      {
      ElementTag=elementTag;
      ClassName=className;
      }
    }
}
