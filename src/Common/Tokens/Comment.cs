
/*
 * Abstract comment token that derives from Composite and adds no members.
 */
namespace Common.Tokens
{
  public abstract class Comment : Composite
  {

  }

}
