/*
 * The revocation checking mode for certificate chains; NoCheck is zero and so the default.
 */
namespace DORLERIA.Security.Chain
{
    public enum RevocationMode
    {
        NoCheck,
        Online
    }
}
