/*
 * In-memory DataSet named MountManager with one Mount table of twelve typed columns describing
 * mounted collections.
 */
using System;
using System.Data;

namespace DORLERIA.Collections.Data {

    public class MountManagerDataSet : DataSet {

        public MountTable Mount { get; }

        public MountManagerDataSet() :base("MountManager") {
            Tables.Add(Mount = new MountTable());
        }

        public class MountTable : DataTable {

            public MountTable() :base("Mount") {
                var ck_collectionuri = Columns.Add("CollectionURI", typeof(string));
                Columns.Add("MountPath", typeof(string));
                Columns.Add("Repositories", typeof(string));
                Columns.Add("UserName", typeof(string));
                // The column is typed as the MountMode enum rather than as text.
                Columns.Add("MountMode", typeof(MountMode));
                Columns.Add("DisplayName", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("ManifestKind", typeof(string));
                Columns.Add("Author", typeof(string));
                Columns.Add("PublicationDate", typeof(DateTime));
                Columns.Add("MachineName", typeof(string));
                Columns.Add("FirstMounted", typeof(DateTime));
                // CollectionURI is the primary key, so each URI may appear in only one row; a
                // duplicate raises a ConstraintException, and the column accepts no nulls.
                PrimaryKey = new DataColumn[] { ck_collectionuri };
            }
        }
    }

}
