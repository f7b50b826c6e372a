/*
 * Names the message data items a mail fetch can request, each identified by a Name string and
 * optionally limited by a partial offset and length. Fixed items such as FLAGS, UID and
 * RFC822.SIZE set their name in the constructor, while part identifiers build a bracketed name
 * from a kind's name and a section. Equality and hashing use only Name, so identifiers of
 * different subclasses with the same name are equal and collapse into one entry in a hash set.
 */
using System;
using System.Collections.Generic;

using Common;

namespace Communication.Interfaces.Mail {
	public abstract class MailElementIdentifier {
		public readonly string                    Name;
		public MailElementPartialSpecifier        Partial;

		public MailElementIdentifier (string name) {
			// A null name throws ArgumentNullException here, so Equals and GetHashCode can rely on
			// Name being set.
			this.Name = name ?? throw new ArgumentNullException();
		}

		public override bool Equals (object obj) {
			// Partial is ignored, so the same item with different ranges compares equal.
			return (obj is MailElementIdentifier mh && mh.Name == this.Name);
		}

		public override int GetHashCode () {
			return this.Name.GetHashCode();
		}
	}

	public abstract class MailElementPartIdentifier : MailElementIdentifier {
		public MailElementPartIdentifier (string name) : base(name) {}
	}

	public class MailIndexElementIdentifier : MailElementIdentifier {
		public MailIndexElementIdentifier (string name) : base(name) {}
	}

	public class MailFlagsElementIdentifier : MailElementIdentifier {
		public MailFlagsElementIdentifier () : base("FLAGS") {}
	}

	public class MailUIDElementIdentifier : MailElementIdentifier {
		public MailUIDElementIdentifier () : base("UID") {}
	}

	public class MailRfc822SizeElementIdentifier : MailElementIdentifier {
		public MailRfc822SizeElementIdentifier () : base("RFC822.SIZE") {}
	}

	public class MailBodyElementIdentifier : MailElementIdentifier {
		public MailBodyElementIdentifier (string name) : base(name) {}
	}

	public class MailBodyPartElementIdentifier : MailElementIdentifier {
		public MailElementPartIdentifier    Part;
		public MailBodyPartElementIdentifier (string name) : base(name) {}
	}


	public class MailHeadersPartIdentifier : MailElementPartIdentifier {
		public readonly System.Collections.Generic.HashSet<string>    HeaderNames;

		/// <summary>
		/// The name is the kind's name followed, in brackets, by the section name and then the
		/// header names joined by ToSeparatorList with a space, in parentheses.
		/// </summary>
		public MailHeadersPartIdentifier (MailElementIdentifier kind, string name, System.Collections.Generic.IEnumerable<string> names) :  base (
			kind.Name + "[" + name + " (" + names.ToSeparatorList(" ") + ")]"
		) {
			this.HeaderNames = new System.Collections.Generic.HashSet<string>(names);
		}
	}

	public class MailTextElementIdentifier : MailElementPartIdentifier {
		/// <summary>
		/// For example, a kind named BODY and the section TEXT give BODY[TEXT].
		/// </summary>
		public MailTextElementIdentifier (MailElementIdentifier kind, string name) :  base (
			kind.Name + "[" + name + "]"
		) {
		}
	}
	
	public class MailInternalDateIdentifier : MailElementPartIdentifier {
		public MailInternalDateIdentifier () : base (
			"INTERNALDATE"
		) {
		}
	}

	public class MailElementPartialSpecifier {
		public readonly int    Offset;
		public readonly int    Length;

		public MailElementPartialSpecifier (int offset, int length) {
			this.Offset = offset;
			this.Length = length;
		}
	}
}
