/*
 * Abstract atomic token base, plus a sealed token that holds whatever text it is given.
 */
using Common.Tokenization.Attributes;

namespace Common.Tokens
{
  public abstract class Atomic : Token
  {
  }

  public sealed class UnidentifiedToken : Atomic
  {
    public UnidentifiedToken(string text)
    {
      _text = text;
    }
  }
}
