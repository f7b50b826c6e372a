/*
 * Creates LogContext objects for a given context, nested by default or exclusive when requested.
 */
namespace Common.Logging
{
    public static class LogContextFactory
    {
        public static LogContext CreateNestedContext(object context, bool exclusive = false)
        {
            return new LogContext(exclusive, context);
        }

        public static LogContext CreateExclusiveContext(object context)
        {
            return new LogContext(true, context);
        }
    }
}
