/*
 * Persisted command statuses with explicit values; the literal 001 is plain decimal 1 in C#, not
 * octal.
 */
namespace QUASADEX.Commands
{
    using Common;

    [PersistedEnumValues()]
    public enum CommandStatusCode
    {
        unspecified = 0,
        validated = 001,
        running = 100,
        completed = 199,
        result = 200,
        notaccepted = 403,
        notfound = 404,
        terminated = 900
    }
}
