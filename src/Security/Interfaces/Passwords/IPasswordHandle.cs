using System;

namespace Security.Interfaces.Passwords
{
	/// <summary>
	/// A password, as given or as stored.
	/// </summary>
	public interface IPasswordHandle
	{
		/// <summary>
		/// Gets why the password could not be read, or null.
		/// </summary>
		Exception Error { get; }

		bool ComparePassword(IPasswordKeyHandle password);

		/// <summary>
		/// Gives the plain text when the password holds it.
		/// </summary>
		bool GetPlainText(out string password);
	}
}
