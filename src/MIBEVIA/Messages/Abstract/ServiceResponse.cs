namespace MIBEVIA.Messages.Abstract
{
    /// <summary>
    /// A voucher service's response.
    /// </summary>
    public abstract class ServiceResponse
    {
    }
}
