/*
 * Base of all tokens: holds the matched or assigned text, a location and a list of attached
 * results. Text is filled lazily: Value calls GetText, which asks SetDefaultText for a subclass's
 * fixed text whenever no text is set. Kind maps the runtime type name to the TokenKind member with
 * the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common.Tokens
{
    using Common.Tokenization;
    using Common.Tokenization.Locations;

    [ObjectDebugCompact]
    public abstract class Token
    {
        protected string _text;
        private object[] _results;

        public virtual string Value => GetText();
        public TokenKind Kind => GetTokenKind( GetType() );
        public ITokenLocation Location { get; private set; }
        /// <summary>
        /// With no results attached, this returns an empty array, never null.
        /// </summary>
        public IEnumerable<object> Results => _results ?? new object[ 0 ];

        public override string ToString()
        {
            var text = Value;
            // Tokens without text show their type name, for example "<Dollar>" for a Dollar with
            // nothing assigned.
            text = text == null ? "<" + GetType().Name + ">" : text;
            return text;
        }

        public bool Match( string text )
        {
            // Comparison ignores case, so "SELECT" matches a token whose Value is "Select".
            return string.Compare( Value, text, true ) == 0;
        }

        public Token AssignMatch( Match match )
        {
            _text = match.Value;
            return this;
        }

        public Token AssignValue( string value )
        {
            _text = value;
            return this;
        }

        public virtual Token WithLocation( ITokenLocation location )
        {
            Location = new ImmutableTokenLocation( location ); 
            return this;
        }

        public Token WithLocation( Token token ) => token != null && token.Location != null ? WithLocation( token.Location ) : this;

        public Token WithResult( object result )
        {
            var newresults = new[] { result };
            // Results keep the order in which they were attached. Each call builds a new array one
            // longer than the last.
            _results = ( _results == null ? newresults : _results.Concat( newresults ).ToArray() );
            return this;
        }

        protected virtual void SetLocation( Token start, Token end )
        {
            Location = new ImmutableTokenLocation( start, end );
        }

        protected string GetText()
        {
            if( _text == null )
            {
                SetDefaultText();
            }
            return _text;
        }

        protected virtual void SetDefaultText()
        {
            _text = null;
        }

        public static TokenKind GetTokenKind( Type type )
        {
            // When no member matches the type name, kind keeps its default, so every unmatched
            // type shares TokenKind's zero value.
            Enum.TryParse( type.Name, out TokenKind kind );
            return kind;
        }

    }
}
