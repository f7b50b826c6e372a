/*
 * Kinds of user base name, backed by int; Invalid is zero and so the default.
 */
namespace DORLERIA.Security.Data
{
    public enum UserBaseNameKind : int
    {
        Invalid,
        EmailName,
        HostName,
        Identifier,
    }
}
