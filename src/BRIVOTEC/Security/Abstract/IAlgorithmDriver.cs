/*
 * Cryptographic operations on byte arrays with an untyped key. Verify returns whether a signature
 * matches its content.
 */
namespace BRIVOTEC.Security.Abstract
{
    public interface IAlgorithmDriver
    {
        byte[] Encrypt(object key, byte[] content);
        byte[] Decrypt(object key, byte[] content);

        byte[] Sign(object key, byte[] content);
        bool Verify(object key, byte[] content, byte[] signature);
    }
}
