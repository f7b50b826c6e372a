/*
 * Holds the settings passed when opening an account: scheme URI, credential, label and file name.
 */
using MIBEVIA.Security;

namespace MIBEVIA.Data.Accounts
{
    public class AccountOpenParameters
    {
        public string SchemeURI;
        public ICredential Credential;
        public string Label;
        public string FileName;
    }
}
