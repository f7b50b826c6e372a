/*
 * Inputs for sending an amount, with reference text, URI, expiry and SenderQN.
 */
using System;

namespace Applications.Chat.Data.Wallet
{
	public class TransferParameters
	{
		public VoucherAmount Amount;

		public string ReferenceText;

		public string ReferenceURI;

		public DateTime ExpirationDate;

		public string SenderQN;
	}
}
