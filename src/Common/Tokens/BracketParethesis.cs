/*
 * Concrete bracket tokens, each matched by a regular expression for one escaped character and all
 * carrying the same second attribute argument. Square, curly and angle brackets override
 * SetDefaultText with their literal character; the parentheses don't, so their default text comes
 * from the base class.
 */
namespace Common.Tokens
{
  using Common.Tokenization.Attributes;

  /// <summary>
  /// The backslash escapes the parenthesis, which would otherwise open a regex group.
  /// </summary>
  [RegularExpression(@"\(", 10)]
  public sealed class ParenthesisLeft : BracketOpen
  {

  }

  [RegularExpression(@"\)", 10)]
  public sealed class ParenthesisRight : BracketClose
  {

  }

  [RegularExpression(@"\[", 10)]
  public sealed class SquareBracketLeft : BracketOpen
  {
    protected override void SetDefaultText()
    {
      _text = "[";
    }
  }

  [RegularExpression(@"\]", 10)]
  public sealed class SquareBracketRight : BracketClose
  {
    protected override void SetDefaultText()
    {
      _text = "]";
    }
  }


  [RegularExpression(@"\{", 10)]
  public sealed class CurlyBracketLeft : BracketOpen
  {
    protected override void SetDefaultText()
    {
      _text = "{";
    }
  }

  [RegularExpression(@"\}", 10)]
  public sealed class CurlyBracketRight : BracketClose
  {
    protected override void SetDefaultText()
    {
      _text = "}";
    }
  }


  [RegularExpression(@"\<", 10)]
  public sealed class AngleBracketLeft : BracketOpen
  {
    protected override void SetDefaultText()
    {
      _text = "<";
    }
  }

  [RegularExpression(@"\>", 10)]
  public sealed class AngleBracketRight : BracketClose
  {
    protected override void SetDefaultText()
    {
      _text = ">";
    }
  }
}
