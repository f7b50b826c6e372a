/*
 * Gathers the parts of a mail search: the requested data items, the folder, a UID flag, the
 * criteria, the actions and the message range. Criteria combine the same way as message ranges do,
 * flattening a combined left side and appending the right.
 */
using System.Collections.Generic;
using System.Linq;

namespace Communication.Interfaces.Mail {
	public class MailSearchArgument {
		/// <summary>
		/// Uses MailElementIdentifier equality, so requested items are deduplicated by name alone.
		/// </summary>
		public HashSet<MailElementIdentifier>    KindsRequested = new HashSet<MailElementIdentifier>();

		public object                       FolderPath = MailBoxFolderName.INBOX;
		public bool                         WantUID;
		public MailSearchCriteria           Criteria;

		public List<MailMessageAction>      Actions = new List<MailMessageAction>();
		public MailMessageRange             Range;

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares KindsRequested, Actions, Criteria and Range
		/// with the original, so WithAction on either one changes both.
		/// </summary>
		public MailSearchArgument Clone () => (MailSearchArgument)this.MemberwiseClone();

		public MailSearchArgument WithAction (MailMessageAction action){
			// Mutates this argument and returns it for chaining.
			this.Actions.Add (action);
			return this;
		}
	}

	public abstract class MailSearchCriteria {
		/// <summary>
		/// A null left returns right as is; otherwise Combine(Combine(a, b), c) yields one combined
		/// criteria holding a, b and c.
		/// </summary>
		public static MailSearchCriteria Combine (MailSearchCriteria left, MailSearchCriteria right) => left == null ? right : new CombinedSearchCriteria(left, right);
	}

	public class EmptySearchCriteria : MailSearchCriteria {
	}

	public class FlagSearchCriteria : MailSearchCriteria {
	}

	public class CombinedSearchCriteria : MailSearchCriteria {
		public readonly MailSearchCriteria[]    Elements;

		public CombinedSearchCriteria (MailSearchCriteria left, MailSearchCriteria right) {
			this.Elements = (
				(left as CombinedSearchCriteria)?.Elements
				??
				new MailSearchCriteria[] { left }
			).Concat (
				new MailSearchCriteria[] { right }
			).ToArray();
		}
	}

	public class HeaderSearchCriteria : MailSearchCriteria {
		public HeaderSearchCriteria (string fieldname, string keyvalue) {
		}
	}

	public class SinceSearchCriteria : MailSearchCriteria {
		public SinceSearchCriteria (string argument) {
		}
	}
}
