namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The message a mail box entry holds.
	/// </summary>
	public interface IMailMessageInfo {
		string MessageURI { get; }
	}
}
