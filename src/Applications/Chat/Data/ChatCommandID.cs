/*
 * Identifies each chat command by a fixed integer, running without gaps from Unspecified at 0 to
 * Developer at 63.
 */
namespace Applications.Chat.Data
{
    /// <summary>
    /// Every value is explicit, so a new command takes the next free number, 64; renumbering an
    /// existing member changes what any integer cast to or from ChatCommandID resolves to.
    /// </summary>
    public enum ChatCommandID
    {
        /// <summary>
        /// Zero is what an uninitialized ChatCommandID field or default(ChatCommandID) holds, so an
        /// unset command reads as Unspecified.
        /// </summary>
        Unspecified = 0,
        Separator = 1,
        ItemDelete = 2,
        ItemView = 3,
        ItemMove = 4,
        ItemCopy = 5,
        ItemProperties = 6,
        PrincipalOpen = 7,
        PrincipalCreate = 8,
        PrincipalListing = 9,
        Logout = 10,
        DirectoryCreate = 11,
        Upload = 12,
        MountTableListing = 13,
        ContactAdd = 14,
        ContactPublish = 15,
        ContactListing = 16,
        ContactRemove = 17,
        ContactExport = 18,
        ConversationOpen = 19,
        CollectionCreate = 20,
        CollectionMount = 21,
        CollectionUnMount = 22,
        CollectionRemove = 23,
        PostingCreate = 24,
        PostingListing = 25,
        PostingDelete = 26,
        PostingHonorate = 27,
        RepositoryConnect = 28,
        RepositoryListing = 29,
        RepositoryQuota = 30,
        RepositoryVoucherPush = 31,
        RepositoryVoucherSetup = 32,
        RepositoryRemove = 33,
        RepositoryAdministration = 34,
        MessageListing = 35,
        MessageSend = 36,
        MessageReply = 37,
        MessageForward = 38,
        MessageAttachmentAdd = 39,
        MessageDelete = 40,
        ChannelCreate = 41,
        SearchResult = 42,
        CredentialExport = 43,
        CredentialImport = 44,
        AccountListing = 45,
        AccountOpen = 46,
        AccountView = 47,
        AccountTransfer = 48,
        AccountTransferRedo = 49,
        AccountTransferRevert = 50,
        AccountTransferInquiry = 51,
        AccountReceive = 52,
        AccountRevert = 53,
        CopyToClipboard = 54,
        ContentEdit = 55,
        Refresh = 56,
        Dashboard = 57,
        SelectorExpand = 58,
        SelectorClear = 59,
        PublicationReward = 60,
        NotificationReceived = 61,
        UriInspect = 62,
        /// <summary>
        /// This is the last and highest value; casting an int above 63 to this enum still compiles
        /// but matches no named member.
        /// </summary>
        Developer = 63
    }
}
