/*
 * Outcome of decoding an incoming transfer: receive and consumed flags, amount, references, scheme
 * and any error.
 */
using System;

namespace Applications.Chat.Data.Wallet
{
	public class ReceiveDecodeResult
	{
		public bool CanReceive;

		public bool WasConsumed;

		public VoucherAmount TransactionAmount;

		public string ReferenceText;

		public string ReferenceURI;

		public string SchemeURI;

		public Exception Error;
	}
}
