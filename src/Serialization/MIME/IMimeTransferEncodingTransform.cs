/*
 * Transforms bytes between input and output buffer ranges, with both counts passed by ref.
 */
namespace Serialization.MIME;


public interface IMimeTransferEncodingTransform
{
    void Transform(
        byte[] ibuffer, int ioffset, ref int icount,
        byte[] obuffer, int ooffset, ref int ocount,
        bool final);
}
