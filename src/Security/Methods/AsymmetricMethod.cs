namespace Security.Methods
{
    /// <summary>
    /// Abstract class representing an asymmetric method.
    /// </summary>
    public abstract class AsymmetricMethod : SecurityMethod
{
        /// <summary>
        /// Protected constructor for an AsymmetricMethod class.
        /// </summary>
        protected AsymmetricMethod() : base()
{
}
}
}
