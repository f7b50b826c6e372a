/*
 * Class-level attribute carrying a string key, exposed as the readonly Key field.
 */
using System;

namespace Common;

[AttributeUsage(AttributeTargets.Class)]
public class StyleAttribute : Attribute
{
  public StyleAttribute(string key, string? kind = null)
    {
      Key = key;
    }

  public readonly string Key;
}
