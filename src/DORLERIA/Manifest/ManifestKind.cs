namespace DORLERIA.Manifest
{
    public enum ManifestKind
    {
        Unspecified = 0,
        None = Unspecified,
        Unknown = Unspecified,
        invalid = Unspecified,
        ApplicationManifest,
        Conversation,
        conversation = Conversation,
        ChatConversation,
        conversation4385 = ChatConversation,
        VoiceConversation,
        GroupManifest,
        Message,
        Posting,
        PrivateFolder,
        SharedFolder,
        PublicationFrame,
        PublicationManifest,
        RepositoryAdvertisement,
        RepositoryManifest,
        SecureConfiguration,
        UserManifest
    }
}
