using System.Threading.Tasks;

using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// Opens the cryptogram named by a <see cref="CryptogramSource"/> into the protection of its publication; null
    /// when this handler holds no key for it.
    /// </summary>
    public interface ICryptogramHandler
    {
        Task<IPublicationProtection> TryDecrypt(CryptogramSource source);
    }
}
