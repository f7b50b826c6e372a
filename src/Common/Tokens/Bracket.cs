/*
 * Abstract bracket tokens, divided into opening and closing bracket kinds.
 */
namespace Common.Tokens
{
  using Common.Tokenization.Attributes;

  public abstract class Bracket : Atomic
  {
  }

  public abstract class BracketOpen : Bracket
  {

  }

  public abstract class BracketClose : Bracket
  {
    
  }
}
