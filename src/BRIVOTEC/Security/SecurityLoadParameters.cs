/*
 * Parameter type for loading, carrying only a public Password field.
 */
namespace BRIVOTEC.Security
{
    public class SecurityLoadParameters
    {
        public string Password;
    }
}
