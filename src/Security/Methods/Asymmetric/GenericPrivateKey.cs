namespace Security.Methods.Asymmetric
{
    /// <summary>
    /// Represents a generic private key asymmetric method.
    /// </summary>
	public sealed class GenericPrivateKey : AsymmetricMethod, IAsymmetricPrivateKey
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public GenericPrivateKey() : base()
		{
		}
	}
}
