/*
 * A byte array tagged with the SessionIdentifier syntax; its Data field is numbered 1 in context.
 */
using QUASADEX.Attributes;

namespace QUASADEX.Commands
{
  [SerializationSyntax(SyntaxIdentifier.SessionIdentifier)]
  public class BinaryIdentifier
  {
    [SerializationSyntax(1)]
    public byte[] Data;
    }

}
