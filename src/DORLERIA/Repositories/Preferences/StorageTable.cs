/*
 * Builds the Storage DataTable schema: quota, write flag and owner per storage key.
 */
using System.Data;

namespace DORLERIA.Repositories.Preferences {

    public class StorageTable : DataTable {
        public StorageTable() : base("Storage") {
            DataColumn col = Columns.Add("StorageKey", typeof(byte[]));
            Columns.Add("ActiveQuota", typeof(long));
            Columns.Add("CanWrite", typeof(bool));
            Columns.Add("Owner", typeof(string));
            // StorageKey becomes the primary key, so rows can be found by it.
            PrimaryKey = new DataColumn[] { col };
        }
    }
}
