/*
 * Holds a class name and a resource identifier for a table with no records; the constructor
 * requires both, but both stay settable afterwards.
 */
using System;

namespace QUASADEX.Attributes.HTML
{
  public class HtmlTableEmptyRecordSourceAttribute : Attribute
  {
    public string ClassName { get; set; }
    public string ResourceIdentifier { get; set; }

    public HtmlTableEmptyRecordSourceAttribute(string className, string resourceIdentifier)
      {
      ClassName=className;
      ResourceIdentifier=resourceIdentifier;
      }
    }
}
