namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Passes bytes through unchanged (7bit, 8bit and binary transfer encodings).
    /// </summary>
    internal class IdentityTransform : IMimeTransferEncodingTransform
    {
        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            var count = icount < ocount ? icount : ocount;
            System.Buffer.BlockCopy(ibuffer, ioffset, obuffer, ooffset, count);
            icount = count;
            ocount = count;
        }
    }
}
