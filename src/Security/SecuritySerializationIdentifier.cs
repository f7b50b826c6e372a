namespace Security
{
	/// <summary>
	/// Identifiers of the security data structures: the BER context tag of each protocol message,
	/// element, method, reason and ticket type, and the syntax number of key cryptograms.
	/// </summary>
	public enum SecuritySerializationIdentifier
	{
		// Protocol messages
		Request = 1,
		Response = 2,
		Challenge = 3,
		Commitment = 4,
		Status = 5,
		Error = 6,
		Publish = 7,
		Ticket = 8,

		// Protocol elements
		Collection = 9,
		Protected = 10,
		ProtectionSelector = 11,
		SequenceElement = 12,
		Certificate = 13,
		IssuedCertificate = 14,
		CredentialElement = 15,
		OriginalCredential = 16,
		ClientEphemeralElement = 17,
		ServerEphemeralElement = 18,
		ActivationCodeElement = 19,
		AnonymousAlphaElement = 20,
		EmailSubscriberElement = 21,
		MTNSubscriberElement = 22,
		NameRequestedElement = 23,
		RequestedClassElement = 24,
		ServiceIdentificationElement = 25,
		TicketPayloadElement = 26,
		ImplicitSignature = 27,
		ImplicitCertificateCompletionValue = 28,

		// Security methods
		PasswordMethod = 29,
		CryptokiMethod = 30,
		EcicP256Sha256CertificateMethod = 31,
		AesCbcHmacSha256ProtectionMethod = 32,
		AesGcmProtectionMethod = 33,
		Aes3056ProtectionMethod = 34,

		// Reasons
		ActivationCodeRequiredReason = 36,
		CertificateIssueReason = 37,
		InvalidCredentialReason = 38,
		InvalidSubscriberNameReason = 39,

		// Tickets and names
		ServiceTicket = 40,
		TicketCertificate = 41,
		TicketSignature = 42,
		AnonymousName = 43,
		AuthenticatedAnonymousName = 44,
		AuthenticatedTrustedName = 45,
		GroupMembership = 46,

		// Key cryptogram syntax (written as the first number of the cryptogram)
		KeyCryptogram1675 = 35,
	}
}
