using System;
using System.Data;

namespace Common.Data
{
    public static class IDbCommandExtensions
    {
        /// <summary>
        /// Adds a named input parameter; a null value is sent as DBNull. The name is set before the
        /// parameter joins the collection, since some providers fix it from then on.
        /// </summary>
        public static IDbDataParameter AddParameter(this IDbCommand command, string name, object value = null)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
            return p;
        }

        /// <summary>
        /// Adds a DateTime2 parameter, so times keep their full precision; a null value is sent as
        /// DBNull.
        /// </summary>
        public static IDbDataParameter AddDateTimeParameter(this IDbCommand command, string name, DateTime? value = null)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.DateTime2;
            p.Value = value.HasValue ? (object)value.Value : DBNull.Value;
            command.Parameters.Add(p);
            return p;
        }
    }
}
