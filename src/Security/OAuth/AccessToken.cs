using Common;
using Common.Stateful;

namespace Security.OAuth
{
    /// <summary>
    /// Plain token response fields. The manager treats expires_in of zero or less as a token that
    /// never expires.
    /// </summary>
    public
    class AccessToken	//	Bearer token - RFC 6750
    {
    //  The access_token property contains a short-lived access token.
        public
        string access_token;

    //  The token_type property specifies the token type that the token returned in access_token is associated with.
    //  The value of the token_type property is case insensitive.
        public
        string token_type;

    //  The expires_in property contains an integer value representing the period of time in seconds that the access token is valid for,
    //  after which authentication is required by way of re-authorization or token refresh.
        public
        int expires_in;

    //  The refresh_token property is an optional property that contains a long-lived token used for re-authentication 
    //  and acquiring additional short-lived access tokens.
        public
        string refresh_token;
    }
}
