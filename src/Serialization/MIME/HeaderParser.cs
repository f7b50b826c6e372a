/*
 * Parses a header value with one token of lookahead. The field _current holds the token not yet
 * consumed; TryRead and Read consume it when its type matches, and Match only peeks.
 * ReadAttributes builds name=value parameters from these calls. Once the input runs out, _current
 * becomes a fresh EndOfFile token, so further reads keep seeing EndOfFile instead of failing.
 */
using Common;
using Common.Tokenization;
using Common.Tokens;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Serialization.MIME
{
    public class HeaderParser
    {
        private IEnumerator<Token> _it;
        private Token _current;
        public HeaderParser(string value,bool omitwhitespace=true)
        {
            var reader = new TokenReader();
            reader.Settings.OmitWhitespace = omitwhitespace;

            this._it = reader.Read(value).GetEnumerator();
            // Two advances run before any read, so the first token the reader yields is skipped
            // and _current starts at the second one.
            this.MoveNext();
            this.MoveNext();
        }

        public bool TryRead<T>()
        {
            // On a type mismatch nothing is consumed, so callers can try other token types at the
            // same position.
            if(_current is T)
            {
                this.MoveNext();
                return true;
            }
            else
            {
                return false;
            } 

        }
        public bool TryRead<T>(out string value)
        {
            if(_current is T)
            {
                value = this._current.Value;
                this.MoveNext();
                return true;
            }
            else
            {
                value = null;
                return false;
            } 

        }


        public string Read<T>()
        {
            string value;
            if(_current is T)
            {
                value = this._current.Value;
                this.MoveNext();
            }
            else
            {
                throw new System.Exception($"[{nameof(HeaderParser)}] expected [{typeof(T).Name}] got [{this._it.Current}].");
            }

            return value;
        }

        public bool Match<T>()
        {
            return _current is T;
        }

        /// <summary>
        /// For each GeneralString name, an "=" makes all tokens up to the next semicolon or the end
        /// become the value, joined with an empty separator, so a value split into several tokens
        /// is rejoined. A name without "=" gets an empty value. The loop stops at the first token
        /// that is not a GeneralString.
        /// </summary>
        public NameValueCollection ReadAttributes()
        {
            var parameters = new NameValueCollection();

            string name;
            // parameters 
            // name = token|"*"
            // value =  token|"*"
            // parameter = name "=" value
            while(this.TryRead<GeneralString>(out name))
            {
                var value = new List<string>();

                if(this.TryRead<EqualSign>())
                {
                    while(!this.Match<Semicolon>() && !this.Match<EndOfFile>())
                    {
                        value.Add(this.Read<Token>());
                    }
                    // The semicolon is optional, so the last parameter may end at end of input.
                    this.TryRead<Semicolon>();
                }

                // NameValueCollection.Add keeps repeated names, and reading such a name returns
                // its values joined by commas.
                parameters.Add(name,value.ToSeparatorList(""));
            }

            return parameters;
        }

        public Token ReadToken()
        {
            // The token is returned whatever its type, including EndOfFile once input is
            // exhausted.
            var v = _current;
            this.MoveNext();
            return v;
        }

        private bool MoveNext()
        {
            if(_it.MoveNext())
            {
                this._current = _it.Current;
                return true;
            }
            else
            {
                this._current = new EndOfFile();
                return false;
            }
        }
    

    }
}
