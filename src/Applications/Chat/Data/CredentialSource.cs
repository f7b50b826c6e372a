/*
 * Names where a credential comes from; None is zero and so the default.
 */
namespace Applications.Chat.Data
{
    public enum CredentialSource
    {
        None,
        LocalFile,
        SCM,
        UserKeyStore,
        DeviceKeyStore
    }
}
