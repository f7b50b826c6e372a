/*
 * Builds the Location DataTable schema: one row per repository location, with display, key, owner,
 * timestamp, search and trust columns.
 */
using System.Data;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories.Preferences {

    public class LocationTable : DataTable {
        public LocationTable() : base("Location") {
            DataColumn col = Columns.Add("Location", typeof(string));
            Columns.Add("DisplayName", typeof(string));
            Columns.Add("StorageKey", typeof(byte[]));

            Columns.Add("Owner", typeof(string));
            Columns.Add("LastServerTimestamp", typeof(System.DateTime));

            Columns.Add("SearchPriority", typeof(int));
            Columns.Add("Features", typeof(RepositoryFeature));

            Columns.Add("TrustExplicit", typeof(bool));

            // Location is the primary key, so duplicate locations in one table are rejected.
            PrimaryKey = new DataColumn[] { col };
        }
    }
}
