namespace Security.Methods.Symmetric
{
    /// <summary>
    /// Base for symmetric protection methods. It adds no members.
    /// </summary>
    public abstract class SymmetricProtectionMethod : ProtectionMethod
	{
        /// <summary>
        /// A parameterless constructor. 
        /// </summary>
		protected SymmetricProtectionMethod () : base ()
		{
		}
	}
}
