/*
 * Row describing one wallet account for display; ColumnDescriptor attributes set each field's
 * kind, width, colour and priority, and ErrorMessage carries none.
 */
using Common;
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
	public class AccountInfo
	{
		[ColumnDescriptor("account-label", allowNull: true, width: "150px", color: "header")]
		public string AccountLabel;

		[ColumnDescriptor("uri-info")]
		public string AccountURI;

		[ColumnDescriptor("actions", color: "header", width: "22px"
			, priority: -10, allowNull: true)]
		public List<object> Actions;

		[ColumnDescriptor()]
		public string FileName;

		[ColumnDescriptor("uri")]
		public string SchemeURI;

		[ColumnDescriptor("text-resource")]
		public string SchemeHeaderRID;

		[ColumnDescriptor(null, true, "right", priority: 99, color: "header")]
		public VoucherAmount Balance;

		[ColumnDescriptor("contact-view", allowNull: true)]
		public string OwnerUPN;

		[ColumnDescriptor()]
		public AccountDisposition Disposition;

		[ColumnDescriptor("text-resource", allowNull: true)]
		public string DispositionRID;

		[ColumnDescriptor(allowNull: true)]
		public string VoucherKind;

		public string ErrorMessage;

		/// <summary>
		/// MemberwiseClone copies shallowly: the copy shares the same Actions list and Balance
		/// object, so changing either through one instance shows in the other.
		/// </summary>
		internal AccountInfo Clone() => (AccountInfo)MemberwiseClone();
	}
}
