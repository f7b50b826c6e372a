/*
 * Splits an argument string into tokens separated by spaces or tabs. A token that begins with a
 * double or single quote runs to the next quote of the same kind and may contain whitespace and
 * the other quote character; the quotes are not part of the token.
 */
using System.Collections.Generic;

namespace Common
{
    public class CommandTokenizer
    {
        public string[] Split(string argument)
        {
            int i;
            int length;
            int state = 1; //// S_TOKEN_START
            int offsetStart = 0;
            List<string> result = new List<string>();
            char delimiter = '\0';

            length = argument.Length;

            for (i = 0; i < length; ++i)
            {
                char current = argument[i];

                switch (state)
                {
                    // Start a new token
                    case 1: //// S_TOKEN_START:
                        if (!IsWhitespace(current))
                        {
                            // Only a quote at a token start opens a quoted token; in ab"c the
                            // quote is kept as an ordinary character.
                            if ('"' == current || '\'' == current)
                            {
                                delimiter = current;
                                offsetStart = i + 1;
                                state = 3; //// S_READ_QUOTED;
                            }
                            else
                            {
                                offsetStart = i;
                                state = 2; //// S_READ_UNQUOTED;
                            }
                        }
                        break;

                    // End token at whitespace
                    case 2: //// S_READ_UNQUOTED:
                        if (IsWhitespace(current))
                        {
                            result.Add(argument.Substring(offsetStart, i - offsetStart));
                            state = 1; //// S_TOKEN_START
                        }
                        break;

                    // End token at quote
                    case 3: //// S_READ_QUOTED:
                        if (delimiter == current)
                        {
                            // A closed pair of quotes always yields a token, so "" gives an empty
                            // string, and a character right after the closing quote starts a new
                            // token: "a"b gives a and b.
                            result.Add(argument.Substring(offsetStart, i - offsetStart));
                            state = 1; //// S_TOKEN_START
                        }
                        break;
                }
            }

            // Create a new token with the remaining characters, if state is S_READ_QUOTED 
            // the token has no closing quote in the input, which is fine.
            if (1 < state && offsetStart < i)
            { result.Add(argument.Substring(offsetStart, i - offsetStart)); }

            return result.ToArray();
        }

        private bool IsWhitespace (char c)
        {
            return c == ' ' || c == '\t';
        }
    }
}
