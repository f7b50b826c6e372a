namespace Communication.Interfaces.Mail {
	/// <summary>
	/// One entry of a mail box: its index, its URI and the message (if loaded).
	/// </summary>
	public interface IMailBoxEntry {
		int Index { get; }

		string URI { get; }

		IMailMessageInfo Message { get; }
	}
}
