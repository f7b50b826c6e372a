/*
 * Abstract base for elliptic curve asymmetric methods, with only a protected constructor.
 */
namespace Security.Methods.Asymmetric
{
    public abstract class EllipticCurveMethod : AsymmetricMethod
	{
        protected EllipticCurveMethod () : base ()
		{
		}
	}
}
