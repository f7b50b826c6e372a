/*
 * Exception type for failures to retrieve a cryptogram, with the three standard constructors that
 * pass message and inner exception to the base.
 */
using System;

namespace DORLERIA.Extensions
{
    public class CryptogramRetrievalException : Exception
    {
        public CryptogramRetrievalException() { }
        public CryptogramRetrievalException( string message ) : base( message ) { }
        public CryptogramRetrievalException( string message, Exception inner ) : base( message, inner ) { }
    }
}
