namespace Serialization.BER.Attributes
{
    /// <summary>
    /// Mapper named by BERMapperAttribute for public key members, which are carried as their
    /// encoded form.
    /// </summary>
    public sealed class PublicKeyInfoMapper
    {
    }
}
