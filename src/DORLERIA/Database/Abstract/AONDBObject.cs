/*
 * Shared base for database and transfer objects that supplies assertion helpers and conditional
 * logging. Each log call is gated by a boolean the caller passes or by a trace-flag property that
 * derived classes may override. Every header starts with the object's type name, left-aligned and
 * padded to 30 characters. TraceSP logs a command context and always logs once an exception is
 * supplied.
 */
using System;
using System.Diagnostics;

using Common;
using Common.Data;
using Common.Diagnostics;

using DORLERIA.Diagnostics;

using ArgumentException = System.ArgumentException;
using StringExtensions  = Common.StringExtensions;

namespace DORLERIA.Database.Abstract
{
    // this class provides a number of common access features and helper methods
    // for our various database and transfer operations.
    public abstract class AONDBObject
    {
        protected virtual bool Verbose => false;

        protected virtual bool ShowSP => ClassTrace.IsTraceEnabled(typeof(AONDBSQLTraceFlag));

        protected virtual bool ShowWrite => ClassTrace.IsTraceEnabled(typeof(AONDBWriteTraceFlag));

        protected virtual bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(AONDBWarningsTraceFlag));

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Throws ApplicationException with the E4184-01 code; a given message is appended after a
        /// colon.
        /// </summary>
        protected static void Check(bool condition, string message = null)
        {
            if (!condition) {
                throw new ApplicationException(
                    (message == null) ?
                    "E4184-01: DORLERIA database assertion check failed." :
                    $"E4184-01: DORLERIA database assertion check failed: {message}");
            }
        }

        protected static void CheckArgument(bool condition, string message)
        {
            if (!condition) {
                throw new ArgumentException(message);
            }
        }

        protected void 
        Warning(bool condition, string message, params object[] data)
        {
            if (condition) {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void
        Trace(bool condition, string message, params object[] data)
        {
            if (condition) {
                // The severity overload repeats the condition check, so this overload only fixes
                // the severity at debug.
                Trace(condition, LogSeverity.debug, message, data);
            }
        }

        protected void
        Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        protected void
        TraceSP(DbCommandContext db, Exception error = null)
        {
            TraceSP(false, db, error);
        }

        protected void
        TraceSP(bool condition, DbCommandContext db, Exception error = null, string suffix = null)
        {
            // A supplied exception forces the entry out regardless of the flags and raises its
            // severity from diagnostic to error.
            if (condition || ShowSP || (error != null)) {
                Log.Create((error == null) ? LogSeverity.diagnostic : LogSeverity.error)
                    .WithHeader($"[{{0,-30}}] {{1}}",
                        this, $"M4186-15: DORLERIA call {db.Command.CommandText.SQLIDQuote()}{((suffix == null) ? null : $" {suffix}")}:")
                    .WithData(db.ToDebugString())
                    .WithExceptionData(error)
                    .Submit();
            }
        }

        public static bool ValidateCollectionURI(string argument)
        {
            // Accepts any non-null string, including an empty one.
            return argument != null;
        }

        protected static string[] EmptyPath = new string[0];
    }
}
