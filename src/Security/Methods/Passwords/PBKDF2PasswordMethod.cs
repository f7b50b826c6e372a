/*
 * Password method with a public constructor and no members of its own.
 */
namespace Security.Methods.Passwords
{
    public class PBKDF2PasswordMethod : PasswordMethod
	{
		public PBKDF2PasswordMethod () : base ()
		{
		}
	}
}
