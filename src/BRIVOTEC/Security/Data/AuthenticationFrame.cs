/*
 * Carries one authentication message: protocol id, protocol bytes, disposition and error text.
 */
namespace BRIVOTEC.Security.Data
{
    public class AuthenticationFrame
    {
        public int ProtocolID;
        public byte[] ProtocolData;
        public int Disposition;
        public string ErrorMessage;

    }
}
