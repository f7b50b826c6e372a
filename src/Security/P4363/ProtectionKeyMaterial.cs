/*
 * Key material holder; ProtectionKeySerializer writes only EncryptionKey.
 */
namespace Security.P4363
{
    public
    class ProtectionKeyMaterial
    {
        public
        object AlgorithmIdentifier;

        public
        byte[] EncryptionKey;
    }
}
