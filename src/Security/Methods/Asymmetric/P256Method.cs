/*
 * Abstract base for P-256 methods that derives from EllipticCurveMethod and adds nothing.
 */
namespace Security.Methods.Asymmetric
{
    public abstract class P256Method : EllipticCurveMethod
	{
		protected P256Method () : base ()
		{
		}
	}
}
