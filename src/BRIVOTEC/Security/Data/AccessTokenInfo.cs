/*
 * Pairs an access token's bytes with its time-to-live and creation time.
 */
using System;

namespace BRIVOTEC.Security.Data
{
    public class AccessTokenInfo
    {
        public byte[] AccessToken;
        public int TTL;
        public DateTime CreationTime;
    }
}
