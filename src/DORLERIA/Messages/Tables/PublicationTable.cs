using System.Data;

using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Tables
{
    /// <summary>
    /// A working table of the publications received through the channels: it maps each
    /// publication identifier to the content key of the message that carries it.
    /// </summary>
    public class PublicationTable : DataTable
    {
        #region constructors and intializers

        /// <summary>
        /// Create a blank publications table.
        /// </summary>
        public PublicationTable() : base("Publications")
        {
            var identifierColumn = Columns.Add("PublicationIdentifier", typeof(string));
            identifierColumn.AllowDBNull = false;
            var contentKeyColumn = Columns.Add("ContentKey", typeof(byte[]));
            contentKeyColumn.AllowDBNull = false;
            Columns.Add("CollectionURI", typeof(string));
            Columns.Add("PublicationTime", typeof(System.DateTime));

            PrimaryKey = new DataColumn[] { identifierColumn };
        }

        #endregion

        #region methods

        /// <summary>
        /// Records the publication a message carries, unless its identifier is known already.
        /// </summary>
        /// <returns>true when a record was added</returns>
        public bool InsertMessage(MessageResult message)
        {
            if (message.PublicationIdentifier == null || message.ContentKey == null || Rows.Find(message.PublicationIdentifier) != null)
            {
                return false;
            }

            var row = NewRow();
            row["PublicationIdentifier"] = message.PublicationIdentifier;
            row["ContentKey"] = message.ContentKey;
            row["CollectionURI"] = (object)message.CollectionURI ?? System.DBNull.Value;
            row["PublicationTime"] = message.PublicationTime;
            Rows.Add(row);
            return true;
        }

        /// <summary>
        /// Gets the content key of the message that carries the publication, or null.
        /// </summary>
        public byte[] GetContentKey(string publicationidentifier)
        {
            var row = (publicationidentifier == null) ? null : Rows.Find(publicationidentifier);
            return GetValue<byte[]>(row, "ContentKey");
        }

        private static T GetValue<T>(DataRow row, string column)
        {
            return (row == null || row.IsNull(column)) ? default(T) : (T)row[column];
        }

        #endregion
    }
}
