using Common;
using Common.Stateful;
using Common.Serialization;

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
