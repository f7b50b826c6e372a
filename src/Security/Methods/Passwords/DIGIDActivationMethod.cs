/*
 * Password method with a public constructor and no members of its own.
 */
namespace Security.Methods.Passwords
{
    public class DIGIDActivationMethod : PasswordMethod
	{
		public DIGIDActivationMethod () : base ()
		{
		}
	}
}
