/*
 * Defines an in-memory schema of three tables: publications, relations between pairs of IDs, and a
 * per-publication event history. Each table has a primary key, and only History is linked to
 * Publications through a relation.
 */
using System;
using System.Data;

using Common;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Represents a collection of data tables for managing publications, references, and their historical records within
    /// a dataset.
    /// </summary>
    public class PublicationDataSet: DataSet
    {
        public DataTable Publications { get; }
        public DataTable References { get; }
        public DataTable History { get; }
        public PublicationDataSet() : base("PublicationDataSet")
        {
            this.Publications = new DataTable("Publications");
            this.Publications.Columns.Add("ID", typeof(string));
            this.Publications.Columns.Add("ManifestKind", typeof(string));
            this.Publications.Columns.Add("DisplayName", typeof(string));
            this.Publications.Columns.Add("Description", typeof(string));
            this.Publications.Columns.Add("Author", typeof(string));
            this.Publications.Columns.Add("CreationTime", typeof(DateTime));
            this.Publications.Columns.Add("ModifiedTime", typeof(DateTime));
            // ID must be unique within Publications.
            this.Publications.PrimaryKey = new DataColumn[] { this.Publications.Columns["ID"] };

            this.References = new DataTable("References");
            this.References.Columns.Add("LeftID", typeof(string));
            this.References.Columns.Add("Relation", typeof(string));
            this.References.Columns.Add("RightID", typeof(string));
            // The whole triple forms the key. The same LeftID and RightID pair may appear under
            // different Relation values, but an exact triple is rejected as a duplicate.
            this.References.PrimaryKey = new DataColumn[]
            {
                this.References.Columns["LeftID"],
                this.References.Columns["Relation"],
                this.References.Columns["RightID"],
            };
            this.History = new DataTable("History");
            this.History.Columns.Add("PubID", typeof(string));
            this.History.Columns.Add("EventKind", typeof(string));
            this.History.Columns.Add("EventTime", typeof(DateTime));
            this.History.Columns.Add("Actor", typeof(string));
            this.History.Columns.Add("Content", typeof(string));
            this.History.Columns.Add("Reference", typeof(string));
            // Two events of the same kind for the same publication that share one EventTime
            // violate this key.
            this.History.PrimaryKey = new DataColumn[]
            {
                this.History.Columns["PubID"],
                this.History.Columns["EventKind"],
                this.History.Columns["EventTime"],
            };
            // build relations
            this.Tables.Add(this.Publications);
            this.Tables.Add(this.References);
            this.Tables.Add(this.History);
            // Relations.Add with these arguments also creates a foreign key constraint. While
            // constraints are enforced, a History row whose PubID is missing from Publications is
            // rejected.
            this.Relations.Add("Publication_History", this.Publications.Columns["ID"], this.History.Columns["PubID"]);
        }

    }
}
