/*
 * Internal actions on a group certificate; Unspecified is zero and so the default.
 */
namespace DORLERIA.Security.Groups
{
    internal enum GroupCertificateAction
    {
        Unspecified,
        Unchanged,
        Publish,
        Conceal,
    }
}
