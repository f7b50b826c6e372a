/*
 * Class-level attribute recording one flag, LoadEarly, which stays false unless the constructor is
 * given true.
 */
using System;

namespace Common;

[AttributeUsage(AttributeTargets.Class)]
public class SyntaxParsingOptionsAttribute : Attribute
{
  public bool LoadEarly { get; }
  public SyntaxParsingOptionsAttribute(bool loadearly = false)
    {
      LoadEarly = loadearly;
    }
}
