/*
 * Whitespace token for one LF, CRLF or CR line ending.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"\n|\r\n|\r", Priority.Normal )]
    public sealed class LineBreak : Whitespace
    {
        public LineBreak()
        {
        }
    }
}
