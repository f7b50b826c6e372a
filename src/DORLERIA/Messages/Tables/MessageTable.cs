using System;
using System.Data;

using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Messages.Tables
{
    /// <summary>
    /// Holds a record for each recently sent or received message, keyed by its content key.
    /// </summary>
    public class MessageTable : DataTable
    {
        #region constructors and intializers

        /// <summary>
        /// Create a blank messages table.
        /// </summary>
        public MessageTable() : base("Messages")
        {
            var contentKeyColumn = Columns.Add("ContentKey", typeof(byte[]));
            contentKeyColumn.AllowDBNull = false;
            Columns.Add("ConversationRoot", typeof(string));
            Columns.Add("CollectionURI", typeof(string));
            Columns.Add("CollectionTemplate", typeof(string));
            Columns.Add("Disposition", typeof(MessageDisposition));
            Columns.Add("ForwardedFrom", typeof(string));
            Columns.Add("InResponseTo", typeof(string));
            Columns.Add("LastModified", typeof(DateTime));
            Columns.Add("PublicationKey", typeof(byte[]));
            Columns.Add("PublicationIdentifier", typeof(string));
            Columns.Add("PublicationTime", typeof(DateTime));
            Columns.Add("Recipient", typeof(string));
            Columns.Add("SignerUserName", typeof(string));
            Columns.Add("SignatureDisposition", typeof(SignatureDisposition));
            Columns.Add("DisplayName", typeof(string));
            Columns.Add("Description", typeof(string));
            Columns.Add("MessageIntent", typeof(string));
            Columns.Add("Origin", typeof(MessageOrigin));

            PrimaryKey = new DataColumn[] { contentKeyColumn };
        }

        #endregion

        #region methods

        /// <summary>
        /// Adds a record for the message unless one with its content key exists.
        /// </summary>
        /// <returns>true when the message was new</returns>
        public bool InsertMessage(MessageResult message)
        {
            if (Rows.Find(message.ContentKey) != null)
            {
                return false;
            }

            var row = NewRow();
            row["ContentKey"] = message.ContentKey;
            row["ConversationRoot"] = (object)message.ConversationRoot ?? DBNull.Value;
            row["CollectionURI"] = (object)message.CollectionURI ?? DBNull.Value;
            row["CollectionTemplate"] = (object)message.CollectionTemplate ?? DBNull.Value;
            row["Disposition"] = message.Disposition;
            row["ForwardedFrom"] = (object)message.ForwardedFrom ?? DBNull.Value;
            row["InResponseTo"] = (object)message.InResponseTo ?? DBNull.Value;
            row["LastModified"] = message.LastModified;
            row["PublicationKey"] = (object)message.PublicationKey ?? DBNull.Value;
            row["PublicationIdentifier"] = (object)message.PublicationIdentifier ?? DBNull.Value;
            row["PublicationTime"] = message.PublicationTime;
            row["Recipient"] = (object)message.Recipient ?? DBNull.Value;
            row["SignerUserName"] = (object)message.SignerUserName ?? DBNull.Value;
            row["SignatureDisposition"] = message.SignatureDisposition;
            row["DisplayName"] = (object)message.DisplayName ?? DBNull.Value;
            row["Description"] = (object)message.Description ?? DBNull.Value;
            row["MessageIntent"] = (object)message.MessageIntent ?? DBNull.Value;
            row["Origin"] = message.Origin;
            Rows.Add(row);
            return true;
        }

        /// <summary>
        /// Gets the message with the content key, or null.
        /// </summary>
        public MessageResult GetMessage(byte[] contentkey)
        {
            var row = Rows.Find(contentkey);
            return (row == null) ? null : RecordToMessage(row);
        }

        /// <summary>
        /// Converts a record of this table to a message result.
        /// </summary>
        public MessageResult RecordToMessage(DataRow row)
        {
            return new MessageResult()
            {
                ContentKey = GetValue<byte[]>(row, "ContentKey"),
                ConversationRoot = GetValue<string>(row, "ConversationRoot"),
                CollectionURI = GetValue<string>(row, "CollectionURI"),
                CollectionTemplate = GetValue<string>(row, "CollectionTemplate"),
                Disposition = row.IsNull("Disposition") ? default(MessageDisposition) : (MessageDisposition)row["Disposition"],
                ForwardedFrom = GetValue<string>(row, "ForwardedFrom"),
                InResponseTo = GetValue<string>(row, "InResponseTo"),
                LastModified = row.IsNull("LastModified") ? default(DateTime) : (DateTime)row["LastModified"],
                PublicationKey = GetValue<byte[]>(row, "PublicationKey"),
                PublicationIdentifier = GetValue<string>(row, "PublicationIdentifier"),
                PublicationTime = row.IsNull("PublicationTime") ? default(DateTime) : (DateTime)row["PublicationTime"],
                Recipient = GetValue<string>(row, "Recipient"),
                SignerUserName = GetValue<string>(row, "SignerUserName"),
                SignatureDisposition = row.IsNull("SignatureDisposition") ? default(SignatureDisposition) : (SignatureDisposition)row["SignatureDisposition"],
                DisplayName = GetValue<string>(row, "DisplayName"),
                Description = GetValue<string>(row, "Description"),
                MessageIntent = GetValue<string>(row, "MessageIntent"),
                Origin = row.IsNull("Origin") ? default(MessageOrigin) : (MessageOrigin)row["Origin"],
            };
        }

        private static T GetValue<T>(DataRow row, string column)
        {
            return (row == null || row.IsNull(column)) ? default(T) : (T)row[column];
        }

        #endregion
    }
}
