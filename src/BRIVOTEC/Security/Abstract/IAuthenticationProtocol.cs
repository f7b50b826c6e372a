/*
 * Two contracts. A protocol exchanges byte arrays through Transact and reports IsCompleted. A host
 * extends the certificate key map so it can register access tokens with options and validate
 * certificates for a given purpose.
 */
using BRIVOTEC.Security.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Abstract
{
    public interface IAuthenticationProtocol
    {
        bool IsCompleted { get; }

        byte[] Transact(byte[] input);

    }

    public interface IAuthenticationProtocolHost: ICertificateKeyMap
    {
        AccessTokenInfo Register(IContingentAccessTicket ticket, AccessTokenInfo token, int options = 0);
        bool Validate(X509Certificate2 cert, string purpose);
    }
}
