using Common.Tokens;

namespace Common.Tokenization
{
    public static class TokenizationExtensions
    {
        /// <summary>
        /// The binding strength of a separator token; None for every other token and for null.
        /// </summary>
        public static SeparatorPriority GetSeparatorPriority(this Token token)
        {
            switch (token)
            {
                case DotSeparator _: return SeparatorPriority.Dot;
                case DashSeparator _: return SeparatorPriority.Dash;
                case ColonSeparator _: return SeparatorPriority.Colon;
                case PathSeparator _: return SeparatorPriority.Path;
                default: return SeparatorPriority.None;
            }
        }
    }
}
