/*
 * Transmission outcomes. RequestNotSupported has no explicit value, so it follows 3 and equals 4.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum TransmissionStatusCode
    {
        Success = 0,
        UnspecifiedFailure = 1,
        RouteUnavailable = 2,
        ServiceUnavailable = 3,
        RequestNotSupported

    }
}
