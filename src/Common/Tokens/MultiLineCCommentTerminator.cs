namespace Common.Tokens
{
    using Tokenization.Attributes;

    public sealed class MultiLineCCommentTerminator : CommentSeparator
    {
        /// <summary>
        /// GetText calls this only while _text is null, so matched text wins.
        /// </summary>
        protected override void SetDefaultText()
        {
            _text = @"*/";
        }
    }
}
