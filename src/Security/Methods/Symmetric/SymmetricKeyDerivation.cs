/*
 * Derives 32 bytes as the SHA-256 of the UTF-8 header, then the input bytes, then the tweak
 * wrapped in "--" markers. Any change to the header, the markers or the tweak changes every
 * derived key.
 */
using Common;
using System.IO;
using System.Security.Cryptography;

namespace Security.Methods.Symmetric
{
    internal class SymmetricKeyDerivation
	{
        /// <summary>
        /// A string value that represents the header.
        /// </summary>
        public const string Header = "-----V5G7X7ECYILPU3JQDJUDNP2NZCUCWSWV--";
        public static byte [] DeriveKeyFromBytes (byte [] bytes, string tweak)
		{
			using (MemoryStream ms = new MemoryStream()) 
			{
				ms.Write(Header.ToUTF8 ());
				ms.Write (bytes);
				ms.Write ("--".ToUTF8 ());
				ms.Write (tweak.ToUTF8 ());
				ms.Write ("--".ToUTF8 ());
				// Rewound so that ComputeHash reads the whole buffer from its start.
				ms.Position = 0;
				return SHA256.Create ().ComputeHash (ms);
			}
		}
	}
}
