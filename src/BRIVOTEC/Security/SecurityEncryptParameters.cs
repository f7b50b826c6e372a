/*
 * Declares an empty parameter type for encryption, with no members.
 */
namespace BRIVOTEC.Security
{
    public class SecurityEncryptParameters
    {
    }
}
