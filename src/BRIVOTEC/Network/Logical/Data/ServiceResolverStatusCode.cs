/*
 * Resolver status codes, where zero means success and the errors run from 0x41 to 0x45.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum ServiceResolverStatusCode
    {
        Successful = 0,
        UnspecifiedError = 0x41,
        ServiceNotFound = 0x42,
        ActionNotSupported = 0x43,
        BindingsUnavailable = 0x44,
        InvalidServiceName = 0x45,
    }
}
