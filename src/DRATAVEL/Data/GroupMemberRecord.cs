/*
 * Records a member's role in a group, a validity window between NotBefore and NotAfter, the
 * signer's name and key ID, and evidence bytes.
 */
using System;

using Common;
using Common.Xml;

namespace DRATAVEL.Data
{
	public class GroupMemberRecord
	{
		public string GroupURI;
		public string MemberName;
		public string RoleName;
		public DateTime NotBefore;
		public DateTime NotAfter;
		public string SignerName;
		public string SignerKeyID;
		public byte[] Evidence;

		public GroupMemberRecord() { }
	}
}
