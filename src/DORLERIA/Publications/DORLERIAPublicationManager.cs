/*
 * Keeps tables of publications, their references and their event history, and answers status
 * queries from them. Report, Search and Save touch no table directly: they queue events, and the
 * handlers registered in the constructor run ProcessReport or ProcessSearch when the DataSetMapper
 * base processes them. A report inserts or updates the publication row and adds reference and
 * history rows that are not already there. It marks the data set modified only when something
 * changed. A search filters publications by ID and expands each row with its references and its
 * history sorted by time.
 */
using System;
using System.Diagnostics;
using System.Data;
using Common;
using Common.Stateful;
using DORLERIA.Repositories.Data;
using DORLERIA.Interfaces;
using DORLERIA.Publications.Data;
using DORLERIA.Publications.Abstract;
using DORLERIA.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Publications
{
    public class DORLERIAPublicationManager : DataSetMapper<PublicationDataSet>, IPublicationManager
	{
        public override IFileAccessor Accessor { get; }

		public DORLERIAPublicationManager(IFileAccessor accessor)
			: base()
		{
			Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));

            // Each handler returns true once done; ProcessUserRequest receives the event and the
            // method that handles it.
            AddHandler<ReportEvent>(
                e => ProcessUserRequest(e, ProcessReport));

            AddHandler<SearchEvent>(
                e => ProcessUserRequest(e, ProcessSearch));
        }

        protected bool Verbose => false;

        protected override PublicationDataSet CreateDataSet() => new PublicationDataSet();

        /// <summary>
        /// Carries one report's arguments to the queued handler; P may be null.
        /// </summary>
        private class ReportEvent : WaitableEventTaskBase<int>
        {
            public PublicationReportParameters P { get; }

            public PublicationEventKind Kind { get; }

            public string PubID { get; }

            public ReportEvent(string pubid, PublicationEventKind kind, PublicationReportParameters p) : base()
            {
                Kind = kind;
                PubID = pubid;
                P = p;
            }
        }

        private class SearchEvent : WaitableEventTaskBase<PublicationSearchParameters, PublicationStatusResult>
        {
            public SearchEvent(PublicationSearchParameters parameters) : base(parameters) { }
        }

        // IPublicationManager
        public Task Report(string pubid, PublicationEventKind kind, PublicationReportParameters p = null)
        {
            // A blank id throws here, before queuing, so the caller gets the exception directly
            // rather than through the returned task.
            if (string.IsNullOrWhiteSpace(pubid))
                throw new ArgumentNullException(nameof(pubid));

            return QueueEvent(new ReportEvent(pubid, kind, p)).Task;
        }

        public Task<PublicationStatusResult> Search(PublicationSearchParameters q)
        {
            return QueueEvent(new SearchEvent(q)).Task;
        }

        public Task Save() => QueueEvent(new SaveEvent()).Task;

        private bool ProcessReport(ReportEvent e)
        {
            // An empty parameter set stands in for a null P, so the code below needs no null
            // checks on p.
            var p = e.P ?? new PublicationReportParameters();

            // A missing or default timestamp becomes the current UTC time, e.g. a report with P
            // null is stamped now. The same ts goes into the publication row and the history row.
            var ts = e.P?.Timestamp ?? default;
                ts = default == ts ? DateTime.UtcNow : ts;

            var references = p.References ?? Enumerable.Empty<PublicationReference>();
            var kindtext = p.ManifestKind.ToString();
            var dirty = false;
            
            Trace(Verbose, "M5104-13: (" + e.PubID + ", " + e.Kind.ToString() + ", " + references.Count() + ")");

            dirty |= RegisterPublication(e.PubID, p, ts);

            foreach (var r in references ?? Enumerable.Empty<PublicationReference>())
            {
                // Find takes the key values in the order LeftID, Relation, RightID, so a reference
                // that is already stored, or repeated in the same report, adds no second row.
                var refrow = DS.References.Rows.Find(new object[] {
                    e.PubID, 
                    r.Relation,
                    r.PublicationIdentifier
                });

                if (refrow is null)
                {
                    refrow = DS.References.NewRow();
                    refrow["LeftID"] = e.PubID;
                    refrow["Relation"] = r.Relation;
                    refrow["RightID"] = r.PublicationIdentifier;

                    DS.References.Rows.Add(refrow);

                    dirty = true;

                    Trace(Verbose, "M5105-08: (" + e.PubID + ", " + r.Relation + ", " + r.PublicationIdentifier + ")");
                }
            }

            // The history key is publication, kind and time. Repeating a report with the same
            // explicit timestamp adds nothing, but a defaulted timestamp is taken fresh each time
            // and so almost always adds a row.
            var historyrow = DS.History.Rows.Find(new object[] {
                e.PubID,
                e.Kind.ToString(),
                ts
            });

            if (historyrow is null)
            {
                historyrow = DS.History.NewRow();
                historyrow["PubID"] = e.PubID;
                historyrow["EventKind"] = e.Kind.ToString();
                historyrow["EventTime"] = ts;
                historyrow["Actor"] = e.P?.Actor;

                DS.History.Rows.Add(historyrow);

                dirty = true;
            }

            if (dirty)
            {
                // Rows are committed and the base is told of the change only when a row or field
                // changed; a fully repeated report leaves both alone.
                DS.AcceptChanges();
                SetDataSetModified();
            }

			return true;
		}
        
        private bool ProcessSearch(SearchEvent e)
		{
            var q = e.Parameters;
            var ls = new List<string>();

            // Null parameters mean no filter, so every publication is returned.
            q = q ?? new PublicationSearchParameters();

            var result = new PublicationStatusResult();

            if (q.PublicationIdentifier is object)
            {
                // The value is quoted for the DataView filter expression; further conditions would
                // be joined with AND below.
                ls.Add("ID = " + q.PublicationIdentifier.Quote());
            }

            try
            {
                // A null row filter lets the view show all current rows.
                DataView view = new DataView(DS.Publications, ls.Any() ? string.Join(" AND ", ls) : null,
                    null, DataViewRowState.CurrentRows);

                result.Records = view.Cast<DataRowView>()
                    .Select(r => ConvertPublication(r.Row)).ToList();
            }
            finally
            {
                // Result is set even when conversion throws; the exception still propagates, and
                // Records stays unset in that case.
                e.Result = result;
            }

            return true;
		}

        /// <summary>
        /// CreationTime and ModifiedTime are cast directly, so each row needs real DateTime values
        /// there, which RegisterPublication always writes.
        /// </summary>
        private PublicationStatusRecord ConvertPublication(DataRow row)
        {
            var id = row["ID"] as string;
            var record = new PublicationStatusRecord
            {
                PublicationIdentifier = id,
                Author = row["Author"] as string,
                DisplayName = row["DisplayName"] as string,
                Description = row["Description"] as string,
                CreationTime = (DateTime)row["CreationTime"],
                ModifiedTime = (DateTime)row["ModifiedTime"]
            };

            // The parse ignores case; text that does not parse leaves ManifestKind at its enum
            // default.
            Enum.TryParse<Manifest.ManifestKind>(row["ManifestKind"] as string, true,
                    out record.ManifestKind);

            var vr = new DataView(DS.References, "LeftID = " +
                id.Quote(), null, DataViewRowState.CurrentRows);

            record.References = vr.Cast<DataRowView>().Select(r => ConvertReference(r.Row)).ToList();

            // History rows for this publication are sorted by EventTime, oldest first.
            var vh = new DataView(DS.History, "PubID = " + 
                id.Quote(), "EventTime", DataViewRowState.CurrentRows);

            record.History = vh.Cast<DataRowView>().Select(r => ConvertHistory(r.Row)).ToList();

            return record;
        }

        private PublicationHistoryRecord ConvertHistory(DataRow row)
        {
            var record = new PublicationHistoryRecord
            {
                EventTime = (DateTime)row["EventTime"],
            };

            // This parse is case-sensitive; on failure EventKind is the enum default, and
            // EventKindText is made from the parsed value, not the stored text.
            Enum.TryParse<PublicationEventKind>(row["EventKind"] as string, out record.EventKind);
            record.EventKindText = record.EventKind.ToString();
			record.Actor = row["Actor"] as string;

            return record;
        }

        private PublicationReference ConvertReference(DataRow row)
        {
            var record = new PublicationReference
            {
                PublicationIdentifier = row["RightID"] as string,
                Relation = row["Relation"] as string
            };

            return record;
        }

        /// <summary>
        /// A new publication gets every field, with CreationTime and ModifiedTime both set to ts.
        /// For an existing one, ModifiedTime is always written, but other fields only when given:
        /// ManifestKind when not None, strings when not null. E.g. a report with only DisplayName
        /// updates ModifiedTime and DisplayName and keeps Author. The result ORs the WriteField
        /// results.
        /// </summary>
        private bool RegisterPublication(string pubID, PublicationReportParameters p, DateTime ts)
        {
            var dirty = false;

            // ProcessReport always passes a non-null p, so this throw applies only to other
            // callers.
            p = p ?? throw new ArgumentNullException();

            // Publication
            var pubrow = DS.Publications.Rows.Find(pubID);

            if (pubrow is null)
            {
                pubrow = DS.Publications.NewRow();
                pubrow["ID"] = pubID;
                pubrow["CreationTime"] = ts;
                pubrow["ModifiedTime"] = ts;

                pubrow["ManifestKind"] = p.ManifestKind.ToString();
                pubrow["DisplayName"] = p.DisplayName;
                pubrow["Description"] = p.Description;
                
                pubrow["Author"] = p.Author;

                DS.Publications.Rows.Add(pubrow);

                dirty = true;
            }
            else
            {
                dirty |= WriteField<DateTime>(pubrow, "ModifiedTime", ts);

                if (Manifest.ManifestKind.None != p.ManifestKind)
                {
                    dirty |= WriteField<string>(pubrow, "ManifestKind", p.ManifestKind.ToString());
                }

                if (p.DisplayName is object)
                {
                    dirty |= WriteField<string>(pubrow, "DisplayName", p.DisplayName);
                }

                if (p.Description is object)
                {
                    dirty |= WriteField<string>(pubrow, "Description", p.Description);
                }

                if (p.Author is object)
                {
                    dirty |= WriteField<string>(pubrow, "Author", p.Author);
                }
            }

            return dirty;
        }
	}
}
