/*
 * Base for tokens built from a sequence of child tokens. SetElements copies the tokens into an
 * array and spans the location from first to last child when HasLocation is true. It then rebuilds
 * the text from the children expanded through the selector, and with no selector nothing is
 * expanded. Empty input makes First throw while HasLocation holds.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    using Extensions;

    public abstract class Composite : Token
    {
        protected Token[] _elements;

        public virtual IEnumerable<Token> Elements => _elements;

        protected virtual bool HasLocation => true;

        public Composite()
        {
        }

        protected Composite( IEnumerable<Token> tokens )
        {
            SetElements( tokens );
        }

        public void SetElements( IEnumerable<Token> tokens, TypeSelector expand = null )
        {
            expand = expand ?? new TypeSelector( t => false );
            _elements = tokens.ToArray();

            if( HasLocation )
            {
                SetLocation( _elements.First(), _elements.Last() );
            }

            UpdateText( expand );
        }

        protected virtual void UpdateText( TypeSelector expand = null )
        {
            var terminals = _elements.Expand( expand  );
            _text = terminals.ToSeparatorList();
        }
    }
}
