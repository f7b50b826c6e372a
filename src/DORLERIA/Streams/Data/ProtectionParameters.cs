/*
 * How content is protected: the method, the content key, and an untyped key source. The
 * parameterless constructor leaves Method at its enum default.
 */
namespace DORLERIA.Streams.Data
{
    public class ProtectionParameters
    {
        public ProtectionMethod Method;
        public byte[] ContentKey;
        public object KeySource;

        public ProtectionParameters()
        {
        }
        public ProtectionParameters(ProtectionMethod method)
        {
            Method = method;
        }

    }
}
