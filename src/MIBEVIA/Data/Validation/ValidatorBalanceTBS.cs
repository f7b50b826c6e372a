namespace MIBEVIA.Data.Validation
{
    /// <summary>
    /// What a validator signs about a block: its key and the digest of the account's balance.
    /// </summary>
    public class ValidatorBalanceTBS
    {
        public byte[] BlockKey;
        public byte[] DigestOfBalance;
    }
}
