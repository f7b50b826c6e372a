/*
 * Whether a group member is present, with Unavailable as the zero default.
 */
namespace Security.P4536;

public enum GroupMemberDisposition
{
    Unavailable = 0,
    Present = 1,
}
