/*
 * Holds one access-ticket signature: key identifier, signature type, signing time and verify
 * bytes.
 */
using System;

namespace BRIVOTEC.Security.Data
{
    public class AccessTicketSignature
    {
        public byte[] KeyIdentifier;
        public int SignatureType;
        public DateTime SignatureTime;
        public byte[] VerifyData;
    }
}
