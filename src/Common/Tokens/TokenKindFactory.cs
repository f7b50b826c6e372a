/*
 * Maps each TokenKind to the token class with the same name, built once on first use from the
 * derived types of Token and TokenClass. Types whose names match no kind all fall on the enum's
 * default value. When two types share a kind, the later one overwrites the earlier. Kinds with no
 * entry resolve to UnidentifiedToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{

    public static class TokenKindFactory
    {
        private static readonly Lazy<IReadOnlyDictionary<TokenKind, Type>> _tokentypes = new Lazy<IReadOnlyDictionary<TokenKind, Type>>( ValidateTokenTypes );

        private static IReadOnlyDictionary<TokenKind, Type> Map => _tokentypes.Value;

        private static IReadOnlyDictionary<TokenKind, Type> ValidateTokenTypes()
        {
            var tokenmap = new Dictionary<TokenKind, Type>();
            
            var tokentypes = typeof( Token ).GetDerivedTypesWithinAssembly().Union( typeof( TokenClass ).GetDerivedTypesWithinAssembly() );

            foreach( var type in tokentypes )
            {
                tokenmap[ Token.GetTokenKind( type ) ] = type;
            }

            return tokenmap;
        }

        public static Type GetTokenType( this TokenKind kind )
        {
            if( !Map.TryGetValue( kind, out Type type ) )
            {
                type = typeof( UnidentifiedToken );
            }

            return type;
        }
    }
}
