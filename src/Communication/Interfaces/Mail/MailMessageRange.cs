/*
 * Selects mailbox entries by index, index span or URI, or selects all of them, or combines several
 * ranges into a union; callers test each entry with Contains. Combine builds that union from left
 * to right, keeping a flat list when the left side is already composite.
 */
using System;
using System.Linq;

namespace Communication.Interfaces.Mail {
	public abstract class MailMessageRange {
		public static MailMessageRange Combine (MailMessageRange left, MailMessageRange right) {
			// A null left returns right unchanged; for example, Combine(Combine(a, b), c) gives
			// one composite holding a, b and c.
			return left == null ? right : new MailCompositeMessageRange(left, right);
		}

		public abstract bool Contains (IMailBoxEntry entry);
	}

	public class MailCompositeMessageRange : MailMessageRange {
		public readonly  MailMessageRange[] Ranges;

		public MailCompositeMessageRange (MailMessageRange left, MailMessageRange right) {
			this.Ranges = (
				(left as MailCompositeMessageRange)?.Ranges
				??
				new MailMessageRange[] { left }
			).Concat (
				new MailMessageRange[] { right }
			).ToArray();
		}

		/// <summary>
		/// Stops at the first matching range; a composite on the right side stays nested and is
		/// tested through its own Contains.
		/// </summary>
		public override bool Contains (IMailBoxEntry entry) => this.Ranges.Any (r => r.Contains (entry));
	}

	public sealed class MailAllMessageRange : MailMessageRange {
		public override bool Contains (IMailBoxEntry entry) => true;
	}

	public class MailSingleMessageRange : MailMessageRange{
		public int Index;

		public MailSingleMessageRange (int index) {
			this.Index = index;
		}

		public override bool Contains (IMailBoxEntry entry) => this.Index == entry.Index;
	}

	public class MailMessageURIRange : MailMessageRange{
		public readonly string URI;

		public MailMessageURIRange (string uri) {
			this.URI = uri;
		}

		public override bool Contains (IMailBoxEntry entry) => this.IsCorrespondingEntry (entry);

		private bool IsCorrespondingEntry (IMailBoxEntry entry) {
			if (entry.URI == this.URI) return true;
			var mi = entry.Message;
			// Falls back to the URI of the entry's message when there is one; string == compares
			// ordinally and case-sensitively.
			if (mi != null && mi.MessageURI == this.URI) return true;
			return false;
		}
	}

	public class MailExtentMessageRange : MailMessageRange{
		public int? LowerBound;
		public int? UpperBound;

		/// <summary>
		/// Both bounds are inclusive and a missing bound is open: Lower 3 with no Upper matches
		/// index 3 and above, while Lower 5 with Upper 2 matches nothing.
		/// </summary>
		public override bool Contains (IMailBoxEntry entry) => (
			(!this.LowerBound.HasValue || this.LowerBound.Value <= entry.Index) &&
			(!this.UpperBound.HasValue || this.UpperBound.Value >= entry.Index)
		);
	}
}
