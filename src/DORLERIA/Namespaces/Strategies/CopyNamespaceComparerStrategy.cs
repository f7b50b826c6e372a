using System;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using Common;
using DORLERIA.Extensions;
using DORLERIA.Streams;

namespace DORLERIA.Namespaces.Strategies
{
	/// <summary>
	/// The COPY strategy: Compares time stamps of both changes. If timestamps are equal compares data contents of the changes and if content is equal then skip the changes else replace the change from the destination by the first change. If timestamp differs replace the destination change with the change from the source.
	/// </summary>
	public class CopyNamespaceComparerStrategy : NamespaceComparerStrategy
	{
		public override bool MergeDirectories => true;

		public override NamespaceComparerActionCode ResolveConflict(ChangeRadical ra, ChangeRadical rb)
		{
			// With inexact times only the content digest decides: skip when equal, otherwise
			// replace.
			if (UseNonExactTimes)
			{
				if (AreEqualContents(ra.Content as IStreamContent, rb.Content as IStreamContent))
					return NamespaceComparerActionCode.skip;
				return NamespaceComparerActionCode.replace;

			}
			// A missing change time on either side always leads to replace.
			if (ra.ChangeTime.HasValue && rb.ChangeTime.HasValue)
			{
				if (ra.ChangeTime.Value == rb.ChangeTime.Value)
				{
					if (AreEqualContents(ra.Content as IStreamContent, rb.Content as IStreamContent))
						return NamespaceComparerActionCode.skip;
					return NamespaceComparerActionCode.replace;
				}
				return NamespaceComparerActionCode.replace;
			}
			return NamespaceComparerActionCode.replace;
		}

		public override NamespaceComparerActionCode ConvertAction(NamespaceComparerActionCode action, INamespaceNode a, INamespaceNode b)
		{
			// A delete turns into pass when the destination node exists and into none otherwise,
			// so this strategy never deletes.
			if (action == NamespaceComparerActionCode.delete)
			{
				if (!b.IsNull)
				{
					action = NamespaceComparerActionCode.pass;
				}
				else
				{
					action = NamespaceComparerActionCode.none;
				}
			}
			return action;
		}

		/// <summary>
		/// Missing content or a missing digest compares as different, which leads to replace.
		/// </summary>
		private bool AreEqualContents(IStreamContent a, IStreamContent b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			// Dynamic content gets its digest computed before the comparison, which may read the
			// whole stream.
			if (a.IsDynamic)
				a.CalculateDigest();
			if (b.IsDynamic)
				b.CalculateDigest();

			if (a.OriginalDigest == null || b.OriginalDigest == null)
				return false;

			return new ByteArrayComparer().Equals(a.OriginalDigest, b.OriginalDigest);
		}
	}
}
