namespace Communication.Interfaces.Mail {
	/// <summary>
	/// The form a message is stored and delivered in.
	/// </summary>
	public enum MailMessageFormat {
		MIME,
	}
}
