/*
 * Records when workspace items are used and returns them ordered by most recent use. Read and
 * ReportItemUsage queue a typed event and return its task. The handlers registered in the
 * constructor run the matching Process method through ProcessUserRequest against the shared
 * dataset DS. Each usage report adds a Buckets row the first time its URI appears and stamps
 * LastAccess on every report. Accessor exposes a synchronized accessor for "/@/dashboard/dds.xml"
 * in the collection manager, created on first use.
 */
using System;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Diagnostics;
using Common;
using Common.Stateful;
using DORLERIA.Serialization;
using DORLERIA.Dashboard.Tables;
using DORLERIA.Diagnostics;

using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;

namespace DORLERIA.Dashboard
{
    public class DORLERIADashboardManager : DataSetMapper<DashboardDataSet>, IDashboardManager
    {
        public ICollectionManager Collections { get; }
        public string FileName { get { return "/@/dashboard/dds.xml"; } }
        public DORLERIADashboardManager(ICollectionManager collections) : base()
        {
            this.Collections = collections;
            // Wrapped in Lazy, so the accessor is built only when Accessor is first read, after
            // Collections has been set.
            _accessor = new System.Lazy<IFileAccessor>(ValidateAccessor);
            AddHandler<UsageReportEvent>(e => ProcessUserRequest(e, request => ProcessUsageReport(request)));
            AddHandler<ReadEvent>(e => ProcessUserRequest(e, request => ProcessRead(request)));
        }
        protected bool Verbose { get { return false;} }
        
        private readonly System.Lazy<IFileAccessor> _accessor;
        public override IFileAccessor Accessor { get { return _accessor.Value; } }
        private IFileAccessor ValidateAccessor()
        {
            return new SynchronizedFileAccessor(Collections, FileName, LockDomain.Local);
        }
        protected override DashboardDataSet CreateDataSet()
        {
            return new DashboardDataSet();
        }
        
        public Task<DashboardItemStatus[]> Read(DashboardReadParameters parameters)
        {
            return QueueEvent<ReadEvent>(new ReadEvent(parameters)).Task;
        }
        public Task ReportItemUsage(ItemUsageReport report)
        {
            return QueueEvent<UsageReportEvent>(new UsageReportEvent(report)).Task;            
        }

        private class UsageReportEvent : StatefulObject.WaitableEventTaskBase<ItemUsageReport, int>
        {
            public UsageReportEvent(ItemUsageReport parameters) : base(parameters) { }
        }
        private class ReadEvent : StatefulObject.WaitableEventTaskBase<DashboardReadParameters, DashboardItemStatus[]>
        {
            public ReadEvent(DashboardReadParameters parameters) : base(parameters) { }
        }


        private bool ProcessUsageReport(UsageReportEvent e)
        {
            var p = e.Parameters;
            var uri = p.URI;
            // One time value serves both columns, so a new row starts with FirstSeen equal to
            // LastAccess.
            var time = Common.UniqueTimeSource.GetUniqueTime();
            Trace(Verbose, LogSeverity.highlight, "M4975-01: usage report " + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + e.Parameters.Event.ToString() + ") ...");
            DataRow row;
            // Find searches the primary key, the URI column, so each URI has at most one row.
            if ((row = DS.Buckets.Rows.Find(e.Parameters.URI)) == null)
            {
                row = DS.Buckets.NewRow();
                row["URI"] = uri;
                row["ContainerURI"] = p.ContainerURI;
                row["FirstSeen"] = time;
                DS.Buckets.Rows.Add(row);
            }
            row.BeginEdit();
            row["LastAccess"] = time;
            row.EndEdit();
            // Committing accepts the added or edited row, so HasChanges is false again once the
            // report has been processed.
            if (DS.HasChanges())
            {
                DS.AcceptChanges();
            }
            return true;
        }
        private bool ProcessRead(ReadEvent e)
        {
            // Orders every current row by LastAccess, newest first; for example, rows stamped at
            // 10:00 and 10:05 come back as 10:05 and then 10:00.
            var view = new DataView(DS.Buckets, null, "LastAccess DESC", DataViewRowState.CurrentRows);
            e.Result = view.Cast<DataRowView>().Select(v => ConvertRowToItem(v.Row)).ToArray();
            return true;
        }
        private DashboardItemStatus ConvertRowToItem(DataRow row)
        {
            // Only FirstSeen, LastAccess and the URI are copied; ID and Relevance keep their
            // default values.
            var item = new DashboardItemStatus();
            item.FirstSeen = (DateTime)row["FirstSeen"];
            item.LastAccess = (DateTime)row["LastAccess"];
            item.WorkspaceURI = (string)row["URI"];
            return item;
        }

    }
}
