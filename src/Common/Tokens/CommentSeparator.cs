
/*
 * Comment marker tokens; the single-line marker sets its default text to two slashes.
 */
namespace Common.Tokens
{
  public abstract class CommentSeparator : Token
  {
  }

  public sealed class SingleLineCCommentInitiator : CommentSeparator
  {
    protected override void SetDefaultText()
    {
      _text = "//";
    }
  }
}
