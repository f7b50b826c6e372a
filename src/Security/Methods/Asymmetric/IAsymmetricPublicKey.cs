namespace Security.Methods.Asymmetric
{
    /// <summary>
    /// Marks an asymmetric method that stands for the public part of a key.
    /// </summary>
    public interface IAsymmetricPublicKey
    {
    }
}
