/*
 * One account history row; each field's ColumnDescriptor sets its display kind and optionally
 * width, alignment, colour, priority and nullability. Some attributes use positional arguments, so
 * their meaning follows ColumnDescriptor's parameter order.
 */
using Common;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class AccountHistoryRecord
	{
		[ColumnDescriptor("actions", color: "header", width: "20px"
			, priority: -100, allowNull: true)]
		public List<object> Actions;

		[ColumnDescriptor(null, true, "right", width: "12mm", color: "header")]
		public long Sequence;

		[ColumnDescriptor("hex-string")]
		public string BlockKey;

		[ColumnDescriptor()]
		public bool IsReceive;

		[ColumnDescriptor()]
		public bool IsTransfer;

		[ColumnDescriptor()]
		public string RecordType;

		[ColumnDescriptor("text-resource", allowNull: true, width: "30mm")]
		public string RecordTypeRID;

		[ColumnDescriptor(allowNull: true)]
		public string ReferenceText;

		[ColumnDescriptor("uri-info")]
		public string ReferenceURI;

		[ColumnDescriptor("amount-right", true, "x-right", width: "25mm", color: "header")]
		public VoucherAmount TransactionAmount;

		/// <summary>
		/// A DateTime field is never null whatever allowNull says; left unset, it holds
		/// DateTime.MinValue.
		/// </summary>
		[ColumnDescriptor("datetime-minutes", allowNull: true, width: "30mm")]
		public DateTime TransactionTime;

		[ColumnDescriptor()]
		public string VoucherUnit;

		[ColumnDescriptor("uri-info", false, null, true)]
		public string AccountURI;

		[ColumnDescriptor()]
		public TransferResult Transfer;

		[ColumnDescriptor()]
		public string Coin;

		[ColumnDescriptor()]
		public TransferDisposition CoinDisposition;

		[ColumnDescriptor("text-resource", allowNull: true)]
		public string CoinStatusRID;
	}
}
