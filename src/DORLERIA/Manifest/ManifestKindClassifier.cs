
/*
 * Extension methods that map each ManifestKind to fixed traits through switch expressions, where
 * every unlisted kind takes the default arm.
 */
namespace DORLERIA.Manifest
{
	public static class ManifestKindClassifier
	{
		/// <summary>
		/// Covers more than the three conversation kinds, adding SecureConfiguration and Posting.
		/// </summary>
		public static bool HasParticipants(this ManifestKind kind)
		{
			return kind switch
			{
				ManifestKind.Conversation => true,
				ManifestKind.ChatConversation => true,
				ManifestKind.VoiceConversation => true,
				ManifestKind.SecureConfiguration => true,
				ManifestKind.Posting => true,
				_ => false
			};
		}

		public static bool IsPublicationRequired(this ManifestKind kind)
		{
			return kind switch
			{
				ManifestKind.SharedFolder => true,
				ManifestKind.Conversation => true,
				ManifestKind.ChatConversation => true,
				ManifestKind.VoiceConversation => true,
				_ => false
			};
		}

		/// <summary>
		/// Unlisted kinds map to "/Publications". PrivateFolder maps to null, and string
		/// concatenation treats null as empty, so it returns "/".
		/// </summary>
		public static string GetDefaultContainerPath(this ManifestKind kind)
		{
			string path = kind switch
			{
				ManifestKind.PrivateFolder => null,
				ManifestKind.SharedFolder => "Shared",
				ManifestKind.ChatConversation => "Conversations",
				_ => "Publications"
			};

			return "/" + path;
		}

		/// <summary>
		/// Covers the same three conversation kinds as HasCollectionSecurity.
		/// </summary>
		public static bool IsNotificationRequired(this ManifestKind kind)
		{
			return kind switch
			{
				ManifestKind.Conversation => true,
				ManifestKind.ChatConversation => true,
				ManifestKind.VoiceConversation => true,
				_ => false
			};
		}

		public static bool HasCollectionSecurity(this ManifestKind kind)
		{
			return kind switch
			{
				ManifestKind.Conversation => true,
				ManifestKind.ChatConversation => true,
				ManifestKind.VoiceConversation => true,
				_ => false
			};
		}
	}
}
