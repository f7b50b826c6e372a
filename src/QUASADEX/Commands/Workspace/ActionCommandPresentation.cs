/*
 * Presentation options whose nonzero values are powers of two, so they can be combined bitwise.
 */
namespace QUASADEX.Commands.Workspace
{
    public enum ActionCommandPresentation
    {
        Unspecified = 0,
        Quick = 1,
        Header = 2,
        Default = 8,
        Delete = 16,
        ContextMenu = 32,
        UseSmallIcon = 64
    }
}
