namespace Security.Methods.Asymmetric
{
    /// <summary>
    /// Marks an asymmetric method that stands for the private part of a key.
    /// </summary>
    public interface IAsymmetricPrivateKey
    {
    }
}
