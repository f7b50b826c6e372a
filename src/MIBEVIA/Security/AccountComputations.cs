/*
 * Derives fixed-length account hashes: an account identifier is the SHA-256 of a BER sequence of
 * scheme URI, 20-byte key identifier and selector, and a consensus key is the SHA-256 of the usage
 * byte followed by that identifier. Arguments are checked before encoding, and a failed check
 * throws ArgumentException.
 */
using System;
using Common;
using Serialization.BER;
using MIBEVIA.Serialization;
using MIBEVIA.Data.Validation;
using MIBEVIA.Data;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Network;
using OBTANOR = global::Serialization.OBTANOR;

namespace MIBEVIA.Security
{

	public static class AccountComputations
	{

		static void CheckArgument(bool condition, string message = null) {
			if (!condition) throw new ArgumentException(message ?? "E5084-14: account computations CHECK.");
		}

		public static byte[] ComputeAccountIdentifier(string schemeuri, byte[] keyid, byte[] selector) {
			CheckArgument(schemeuri != null);
			CheckArgument(keyid != null && 20 == keyid.Length);
			// The selector must hold 1 to 32 bytes, so an empty or 33-byte selector throws before
			// any hashing.
			CheckArgument(selector != null && 0 < selector.Length && selector.Length <= 32);
			BERNode node =  BERNode.CreateSequence(
				BERNode.CreateUTF8String(schemeuri),
				BERNode.CreateOctetString(keyid),
				BERNode.CreateOctetString(selector)
				);

			var bytes = node.GetOuterBytes().ToSHA256();
			return bytes;
		}

		public static byte[] GetAccountConsensusKey(byte[] accountid, ConsensusKeyUsage usage) {
			return new byte[] { (byte)usage }.Concat(accountid).ToSHA256();
		}

	}

}
