/*
 * Holds a new message's origin, receiving flag, key, timestamp and user storage.
 */
using System;

namespace Communication.Interfaces {
	public class MailMessageCreateParameters {
		public    object    Origin;
		public    bool      IsReceiving;
		public    string    MessageKey;
		public    DateTime  TimeStamp;
		public    object    UserStorage;
	}
}
