/*
 * Class-only attribute that attaches a double priority to a type; the value is stored as given,
 * with no range imposed.
 */
using System;


namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SpecifierPriorityAttribute : Attribute
  {
    public readonly double Priority;

    public SpecifierPriorityAttribute(double priority)
      {
      Priority=priority;
      }
  }
}
