using System;
using System.Data;
using System.Linq;

using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Tables
{
    /// <summary>
    /// Holds one record for each message channel (message box) that is received or monitored,
    /// keyed by the channel's anchor key; it keeps what a channel needs to resume after a restart.
    /// </summary>
    public class ChannelTable : DataTable
    {
        #region constructors and intializers

        /// <summary>
        /// Create a blank channels table.
        /// </summary>
        public ChannelTable() : base("Channels")
        {
            var anchorKeyColumn = Columns.Add("AnchorKey", typeof(byte[]));
            anchorKeyColumn.AllowDBNull = false;
            Columns.Add("OwnerName", typeof(string));
            Columns.Add("AnchorKind", typeof(string));
            Columns.Add("QueueIdentifier", typeof(string));
            Columns.Add("LastAttachment", typeof(DateTime));
            // The repository locations, one a line, in their insertion order.
            Columns.Add("Repositories", typeof(string));

            PrimaryKey = new DataColumn[] { anchorKeyColumn };
        }

        #endregion

        #region methods

        /// <summary>
        /// Records the binding of a channel: a new record when the anchor key is not known yet,
        /// otherwise the known record takes the binding's values.
        /// </summary>
        /// <returns>true when a record was added or changed</returns>
        public bool AddChannel(MessageChannelBinding binding)
        {
            var row = Rows.Find(binding.AnchorKey);
            var added = (row == null);

            if (added)
            {
                row = NewRow();
                row["AnchorKey"] = binding.AnchorKey;
            }

            var changed = added;
            changed |= SetValue(row, "OwnerName", binding.OwnerName);
            changed |= SetValue(row, "AnchorKind", binding.AnchorKind);
            changed |= SetValue(row, "QueueIdentifier", binding.QueueIdentifier);
            changed |= SetValue(row, "LastAttachment", binding.LastAttachment);
            changed |= SetValue(row, "Repositories", binding.Repositories == null ? null : string.Join("\n", binding.Repositories));

            if (added)
            {
                Rows.Add(row);
            }

            return changed;
        }

        /// <summary>
        /// Gets the binding recorded for the anchor key, or null when there is none.
        /// </summary>
        public MessageChannelBinding GetBinding(byte[] anchorkey)
        {
            var row = Rows.Find(anchorkey);
            return (row == null) ? null : GetBinding(row);
        }

        /// <summary>
        /// Gets the binding a record holds.
        /// </summary>
        public MessageChannelBinding GetBinding(DataRow row)
        {
            var repositories = GetValue<string>(row, "Repositories");

            return new MessageChannelBinding()
            {
                AnchorKey = GetValue<byte[]>(row, "AnchorKey"),
                OwnerName = GetValue<string>(row, "OwnerName"),
                AnchorKind = GetValue<string>(row, "AnchorKind"),
                QueueIdentifier = GetValue<string>(row, "QueueIdentifier"),
                LastAttachment = row.IsNull("LastAttachment") ? default(DateTime) : GetValue<DateTime>(row, "LastAttachment"),
                Repositories = (repositories == null) ? new System.Collections.Generic.List<string>() : repositories.Split('\n').ToList(),
            };
        }

        private static bool SetValue(DataRow row, string column, object value)
        {
            var current = row.IsNull(column) ? null : row[column];
            if (Equals(current, value))
            {
                return false;
            }

            row[column] = value ?? DBNull.Value;
            return true;
        }

        private static T GetValue<T>(DataRow row, string column)
        {
            return (row == null || row.IsNull(column)) ? default(T) : (T)row[column];
        }

        #endregion
    }
}
