using System.Collections.Generic;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Where the key of a protected publication is found: the content key of its cryptogram and the repositories
    /// that hold it.
    /// </summary>
    public class CryptogramSource
    {
        public byte[] ContentKey;

        public List<string> Locations;
    }
}
