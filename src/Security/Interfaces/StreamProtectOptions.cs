/*
 * Two flags, one for leaving the IV out of protected streams and one for leaving the tag out.
 */
namespace Security.Interfaces
{
    public class StreamProtectOptions
    {
        public bool OmitIV;
        public bool OmitTag;
    }
}
