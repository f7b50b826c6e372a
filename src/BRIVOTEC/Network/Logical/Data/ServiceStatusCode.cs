/*
 * Service outcome codes, where zero means success, followed by unsupported, failed and
 * authentication error.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum ServiceStatusCode
    {
        Successful = 0,
        RequestUnsupported = 1,
        RequestFailed = 2,
        AuthenticationError = 3
    }
}
