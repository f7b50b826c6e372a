/*
 * Describes actions applied to mail messages. Setting and clearing flags both store a read-only
 * MailMessageFlags argument, and only the subclass tells which of the two applies.
 */
namespace Communication.Interfaces.Mail {
	public abstract class MailMessageAction {}

	public abstract class MailFlagsMessageAction : MailMessageAction {
		public readonly MailMessageFlags    Argument;

		public MailFlagsMessageAction (MailMessageFlags argument) {
			this.Argument = argument;
		}
	}

	public class MailSetFlagsMessageAction : MailFlagsMessageAction {
		public MailSetFlagsMessageAction (MailMessageFlags argument) : base(argument) {
		}
	}

	public class MailClearFlagsMessageAction : MailFlagsMessageAction {
		public MailClearFlagsMessageAction (MailMessageFlags argument) : base(argument) {
		}
	}
}
