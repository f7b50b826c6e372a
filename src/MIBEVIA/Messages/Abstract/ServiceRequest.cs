namespace MIBEVIA.Messages.Abstract
{
    /// <summary>
    /// A request to a voucher service (minter or validator).
    /// </summary>
    public abstract class ServiceRequest
    {
    }
}
