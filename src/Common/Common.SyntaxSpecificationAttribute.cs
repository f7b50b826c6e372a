/*
 * Class-level attribute holding syntax text. The parameterless constructor sets Text to an empty
 * string, so Text is not null when built that way.
 */
using System;

namespace Common;

[AttributeUsage(AttributeTargets.Class)]
public class SyntaxSpecificationAttribute : Attribute
{
  public string Text { get; private set; }
  public SyntaxSpecificationAttribute() => Text = string.Empty;
  public SyntaxSpecificationAttribute(string syntaxtext) => Text = syntaxtext;
}
