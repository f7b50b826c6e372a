/*
 * Base for errors that carry a DB_STATUS, which the constructor records and also folds into the
 * message text.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public abstract class StatusException : Exception
    {
        public DB_STATUS Status
        {
            get; private set;
        }

        public StatusException(DB_STATUS status, string message, Exception inner = null)
            : base(BuildMessage(status, message ?? ( inner != null ? inner.Message : null)), inner)
        {
            this.Status = status;
        }

        private static string BuildMessage(DB_STATUS status, string message)
        {
            // Statuses below 600 get an SQL code prefix padded to three digits, so status 42 gives
            // "SQL-042: " before the message; all others keep the message unchanged.
            return (int)status < 600 ? "E2468-18: SQL-" + ((int)status).ToString("000") + ": " + message : message;
        }
    }
}
