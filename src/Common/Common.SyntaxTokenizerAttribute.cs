/*
 * Class-level attribute naming a type through RuleType, which only the constructor sets.
 */
using System;

namespace Common;

[AttributeUsage(AttributeTargets.Class)]
public class SyntaxTokenizerAttribute : Attribute
{
  public Type RuleType { get; }
  public SyntaxTokenizerAttribute(Type ruletype)
    {
      RuleType = ruletype;
    }
}
