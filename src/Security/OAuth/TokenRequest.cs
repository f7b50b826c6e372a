/*
 * Identifies the user and resource URI a token is requested for.
 */
using Common;
using Common.Stateful;

namespace Security.OAuth
{
    public
    class TokenRequest
    {
        public
        string URI;
        
        public
        string UserName;
    }
}
