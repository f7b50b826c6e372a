namespace Communication.Server.HTTP
{
    using Security.Interfaces.Authentication;
    using System;

    /// <summary>
    ///  Creates the context for an HTTP authentication procedure.
    /// </summary>
    /// <remarks>
    ///  This class serves to establish the context of an authentication procedure for a given 
    ///  HTTP request. While this context references the authentication procedure sequence itself,
    ///  usually identified by a client-specific authentication ID, it may be used to create
    ///  authentication procedures associated with the request, which is in fact initiating
    ///  an authentication procedure. It it wise to maintain only one unit per request
    ///  in order to store the state of the authentication procedure.
    /// </remarks>
    public class WebAuthenticationProcedure : Lazy<IAuthenticationSession>
    {
        /// <summary>
        ///  Creates an authentication procedure context.
        /// </summary>
        /// <param name="startup">callback to create a new authentication session</param>
        public WebAuthenticationProcedure(Func<IAuthenticationSession> startup) : base(startup)
        {
            // The base Lazy runs startup once, at the first Value read. With the default
            // thread-safety mode, concurrent readers get the same session, and an exception from
            // startup is cached and rethrown.
            ;
        }
    }
}
