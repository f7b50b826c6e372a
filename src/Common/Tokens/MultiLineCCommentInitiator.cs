namespace Common.Tokens
{
    using Tokenization.Attributes;

    /// <summary>
    /// Default text applies only while no match or value has set _text.
    /// </summary>
    public sealed class MultiLineCCommentInitiator : CommentSeparator
    {
        protected override void SetDefaultText()
        {
            _text = @"/*";
        }
    }
}
