using Common;
using Security.Interfaces;
using System.Security.Cryptography;

namespace Security.Methods.Symmetric
{
	/// <summary>
	/// Abstract base class for static symmetric key.
	/// </summary>
	public abstract class StaticSymmetricKey : ISymmetricKeyHandle
	{
        /// <summary>
        /// A byte array that holds the key material.
        /// </summary>
		protected byte [] _keymat;
        /// <summary>
        /// Returns the key material of the StaticSymmetricKey.
        /// </summary>
        /// <returns>byte[] array that represents the key.</returns>
		public byte [] GetKey ()
		{
			// Returns the internal array itself, so a caller that modifies it changes this key.
			return _keymat;
		}
        protected StaticSymmetricKey()
		{
		}
	}
}
