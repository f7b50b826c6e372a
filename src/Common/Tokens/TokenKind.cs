namespace Common.Tokens
{
    /// <summary>
    /// The kinds of tokens, one member for each token type and marker interface, spelled like the
    /// type (see Token.GetTokenKind). The order of the members is the order in which the
    /// tokenizer tries patterns of equal priority, so numbers come before the dash.
    /// </summary>
    public enum TokenKind
    {
        None = 0,

        // Delimiters and whitespace.
        StartOfFile,
        EndOfFile,
        FileDelimiter,
        Whitespace,
        InlineWhitespace,
        LineBreak,
        ZeroWithSpace,
        EmptyToken,

        // Words and numbers.
        Number,
        IntegralNumber,
        DecimalFraction,
        DecimalInteger,
        Identifier,
        UnidentifiedToken,

        // Separators.
        Separator,
        DashSeparator,
        DotSeparator,
        ColonSeparator,
        SimpleColonSeparator,
        UrlSeparator,
        PathSeparator,
        ForwardSlash,
        BackwardSlash,
        CommaSeparator,
        MiddleDotSeparator,
        PercentSeparator,
        Semicolon,

        // Single characters.
        Atomic,
        Ampersand,
        Asterisk,
        AtSign,
        Dollar,
        EqualSign,
        ExclamationMark,
        PlusSign,
        QuestionMark,
        Sharp,
        Tilde,
        VerticalBar,

        // Brackets.
        Bracket,
        BracketOpen,
        BracketClose,
        ParenthesisLeft,
        ParenthesisRight,
        SquareBracketLeft,
        SquareBracketRight,
        CurlyBracketLeft,
        CurlyBracketRight,
        AngleBracketLeft,
        AngleBracketRight,

        // Quotes and escapes.
        Quote,
        SingleQuote,
        SimpleSingleQuote,
        DoubleQuote,
        EscapeSequence,
        SingleQuoteEscape,
        DoubleQuoteEscape,

        // Comments.
        CommentSeparator,
        SingleLineCCommentInitiator,
        MultiLineCCommentInitiator,
        MultiLineCCommentTerminator,
        Comment,
        SingleLineCComment,
        MultiLineCComment,

        // Composites.
        Composite,
        QuotedString,
        SingleQuotedString,
        DoubleQuotedString,
        Base64SingleQuotedString,
        SeparatedString,
        DashedString,
        DottedString,
        PathString,
        UrlString,
        EmailAddress,
        WildcardString,
        IdentifierWithSuffix,
        AssetIdentifierToken,
        VariableIdentifierToken,
        XmlDocumentToken,

        // XML.
        XmlNode,
        XmlAttribute,
        XmlElement,
        XmlEndElement,
        XmlNotation,
        XmlText,
        EntityReference,

        // Marker interfaces.
        TokenClass,
        Interpunction,
        Wildcard,
        GeneralString,
        InternetString,
        XmlSimpleName,
        NonDefault
    }
}
