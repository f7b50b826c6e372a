namespace Security.Methods.Asymmetric
{
    /// <summary>
    /// An abstract base class for ECDSA Methods.
    /// </summary>
    public abstract class ECDSAMethod : AsymmetricMethod
	{
        /// <summary>
        /// A protected parameterless constructor for the ECDSAMethod class.
        /// </summary>
        protected ECDSAMethod() : base()
		{
		}
	}
}
