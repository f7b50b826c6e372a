using System;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Names a credential transfer: the repository that holds the content, the code that finds it, and when it expires.
    /// </summary>
    public class SecurityTransferToken
    {
        public string Location { get; set; }

        public string TransferCode { get; set; }

        public DateTime Expires { get; set; }
    }
}
