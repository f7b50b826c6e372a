/*
 * Holds the fields shared by storage commands: content key and content length.
 */
namespace BRIVOTEC.Storage.Abstract
{
    public abstract class StorageCommand
    {
        public byte[] ContentKey;
        public long ContentLength;
    }
}
