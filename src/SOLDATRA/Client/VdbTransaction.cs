using System;
using System.Data;

namespace SOLDATRA.Client
{
    /// <summary>
    /// A transaction on a VDB connection: it begins when created and ends with COMMIT or
    /// ROLLBACK; disposing it without either rolls it back.
    /// </summary>
    internal class VdbTransaction : IDbTransaction
    {
        private bool _completed;

        public IDbConnection Connection { get; }

        public IsolationLevel IsolationLevel => IsolationLevel.Serializable;

        public VdbTransaction(VdbConnection connection)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Run("BEGIN TRANSACTION");
        }

        public void Commit()
        {
            Complete("COMMIT TRANSACTION");
        }

        public void Rollback()
        {
            Complete("ROLLBACK TRANSACTION");
        }

        public void Dispose()
        {
            if (!_completed) Rollback();
        }

        private void Complete(string sql)
        {
            if (_completed) throw new InvalidOperationException("E4460-22: transaction already completed.");
            _completed = true;
            Run(sql);
        }

        private void Run(string sql)
        {
            using (var command = Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
