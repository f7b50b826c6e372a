/*
 * Keeps notification records in the single Notifications table of a NotificationsDataSet held by
 * the DataSetMapper base, which depends on the supplied file accessor. The public read, update and
 * receipt-status methods only queue events. Handlers registered in the constructor then run those
 * events against the data set and complete each event's task with its result. Rows are keyed by
 * kind and instance, with a null instance stored as an empty string, so every insert and lookup
 * must apply the same substitution. After a row changes, AcceptChanges and SetDataSetModified are
 * called together to mark the set as modified.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common.Stateful;
using Common;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Responsible for management of notification data set.
    /// </summary>
    public class DORLERIANotificationStore : DataSetMapper<NotificationsDataSet>, INotificationStore
    {
        /// <summary>
        /// The file index accessor on which this object depends.
        /// </summary>
        public override IFileAccessor Accessor { get; }

        public DORLERIANotificationStore(IFileAccessor accessor)
        {
            // A null accessor is rejected here, before any handler is registered.
            Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));

            // Each event type is routed through ProcessUserRequest with its matching Process
            // method, so the data set is only touched inside these handlers and never directly by
            // the public methods.
            AddHandler<ReadEvent>(e => ProcessUserRequest(e, ProcessRead));
            AddHandler<UpdateEvent>(e => ProcessUserRequest(e, ProcessUpdate));
            AddHandler<SetReceiptStatusEvent>(e => ProcessUserRequest(e, ProcessSetReceiptStatus));
        }

        /// <summary>
        /// Show detailed DORLERIANotificationStore trace messages:
        /// </summary>
        protected bool ShowVerbose
                => ClassTrace.IsTraceEnabled(typeof(DORLERIANotificationStore));

        #region read methods

        /// <summary>
        /// Create the notifications data set.
        /// </summary>
        protected override NotificationsDataSet CreateDataSet()
                => new NotificationsDataSet();

        /// <summary>
        /// Base loading runs first, so the trace reports the row count of the table as it is after
        /// the load.
        /// </summary>
        protected override void OnDataSetLoaded()
        {
            base.OnDataSetLoaded();

            Trace(ShowVerbose, $"M5095-09: notification loaded {DS.Notifications.Rows.Count} record(s) from file.");
        }

        /// <summary>
        /// Filter keys are id, EventKind, Instance and Status, matched case-sensitively and
        /// combined with AND; a null map reads every row. See ConvertFilter for the values each key
        /// accepts.
        /// </summary>
        public Task<INotificationInfo[]> ReadNotifications(IReadOnlyDictionary<string, string> filters = null)
                => QueueEvent(new ReadEvent(filters)).Task;

        #endregion

        #region update methods

        /// <summary>
        /// Given a notification info message identity (kind, instance), insert a new record with
        /// receipt status unseen when no record with that identity exists yet.
        /// </summary>
        public Task<INotificationInfo> Update(INotificationInfo info)
                => QueueEvent(new UpdateEvent(info)).Task;

        /// <summary>
        /// Find the notification record by kind and instance, and update its receipt status and receipt time
        /// when the status differs. The task result indicates whether the record was changed.
        /// </summary>
        public Task<bool> SetReceiptStatus(string kind, string instance, NotificationReceiptStatus status)
                => QueueEvent(new SetReceiptStatusEvent(kind, instance, status)).Task;

        /// <summary>
        /// Inserts a row only when no row has the same kind and instance; an existing row is left
        /// as it is, content included, and nothing is saved. The new row starts with ReceiptTime
        /// unset.
        /// </summary>
        private bool ProcessUpdate(UpdateEvent e)
        {
            var info = e.Parameters;
            var changed = false; // new record -> save is needed
            // find an existing record to update...
            var row = DS.Notifications.Rows.Find(new object[] { info.Kind, info.Instance ?? string.Empty });

            if (row == null)
            {
                row = DS.Notifications.NewRow();

                row["EventKind"] = info.Kind;
                // Must match the empty-string substitution used by Find above and by
                // ProcessSetReceiptStatus, or later lookups for a null instance would miss this
                // row.
                row["Instance"] = info.Instance ?? string.Empty;
                row["Content"] = info.Content;
                row["EventTime"] = EnsureEventTime(info.EventTime); // capture current system time as standin (must be specified).
                // New records always start Unseen, whatever Status the supplied info carries.
                row["ReceiptStatus"] = NotificationReceiptStatus.Unseen;
                row["Actions"] = info.Actions;
                row["Header"] = info.Header;
                row["Body"] = info.Body;

                DS.Notifications.Rows.Add(row); // will throw if existing key found

                Trace(ShowVerbose, $"M5092-08: notification record ({info.Kind}, {info.Instance}) inserted.");

                changed = true;
            }

            // AcceptChanges commits the added row so it no longer counts as a pending change, and
            // SetDataSetModified then flags the set as modified for the base class.
            if (changed)
            {
                DS.AcceptChanges();
                SetDataSetModified();
            }

            return true;
        }

        /// <summary>
        /// EventTime is a required field; if not specified (i.e. UTC-representation of zero)
        /// this method will return the current system time.
        /// </summary>
        private DateTime EnsureEventTime(DateTime argument)
                => default(DateTime) == argument
                ? DateTime.UtcNow // set default event time
                : argument
                ;

        /// <summary>
        /// A null filter string from ConvertFilters leaves RowFilter empty, so the view shows every
        /// row. For example, filters EventKind=x and Status=&lt;name&gt; become "EventKind =
        /// &lt;quoted x&gt; AND ReceiptStatus = &lt;enum number&gt;".
        /// </summary>
        private bool ProcessRead(ReadEvent e)
        {
            var view = new DataView(DS.Notifications)
            {
                RowFilter = ConvertFilters(e.Parameters)
            };

            // Values are copied out into NotificationInfo objects, so callers never hold live rows
            // of the table.
            e.Result = ConvertResults(view);

            return true;
        }

        /// <summary>
        /// Looks the row up with the same key substitution as ProcessUpdate. A missing row, or a
        /// status equal to the current one, leaves the data set untouched and yields false.
        /// </summary>
        private bool ProcessSetReceiptStatus(SetReceiptStatusEvent e)
        {
            var changed = false;
            var row = DS.Notifications.Rows.Find(new object[] { e.Kind, e.Instance ?? string.Empty });

            if (row != null)
            {
                // A null status is read as the enum default before comparing, though the column
                // itself disallows null.
                var status = row.IsNull("ReceiptStatus") ? default(NotificationReceiptStatus) : (NotificationReceiptStatus)row["ReceiptStatus"];

                if(status != e.Status)
                {
                    Trace(true, LogSeverity.highlight, $"M5096-11: @ProcessSetReceiptStatus: set {e.Status}");

                    // ReceiptTime is stamped in UTC only when the status actually changes, so
                    // repeating the same status keeps the first receipt time.
                    row["ReceiptStatus"] = e.Status;
                    row["ReceiptTime"] = DateTime.UtcNow;

                    changed = true;
                }
            }

            if (changed)
            {
                DS.AcceptChanges();
                SetDataSetModified();
            }

            // True only when a row was modified and marked for saving.
            e.Result = changed;

            return true;
        }

        /// <summary>
        /// Convert the DataView supplied into a list of notification info objects.
        /// </summary>
        private INotificationInfo[] ConvertResults(DataView view)
                => view.Cast<DataRowView>().Select(ConvertResult).ToArray();

        /// <summary>
        /// Each view row becomes one NotificationInfo; view order is kept by ConvertResults.
        /// </summary>
        private INotificationInfo ConvertResult(DataRowView row)
                => new NotificationInfo(row);

        /// <summary>
        /// A null map gives a null filter. Otherwise each pair becomes one comparison and all are
        /// joined with " AND ", so every condition must hold. Any pair that ConvertFilter rejects
        /// throws before a view is built.
        /// </summary>
        private string ConvertFilters(IReadOnlyDictionary<string, string> dict)
        {
            string filter = null;

            if (dict != null)
            {
                filter = dict.Select(ConvertFilter).ToSeparatorList(" AND ");
            }

            return filter;
        }

        /// <summary>
        /// Each recognised key maps to exactly one column comparison; any other key throws
        /// NotSupportedException. A null value for EventKind or Instance throws ArgumentException
        /// rather than matching nothing.
        /// </summary>
        private string ConvertFilter(KeyValuePair<string, string> pair)
        {
            string filter = null;

            switch(pair.Key)
            {
                case "id":
                    // The value must parse as an integer, and the parsed number is written
                    // unquoted into the expression.
                    if(int.TryParse(pair.Value, out int id))
                    {
                        filter = $"ID = {id}";
                    }
                    else
                    {
                        throw new ArgumentException("E5092-07: numeric value expected.");
                    }
                    break;

                case "EventKind":
                    if(pair.Value != null)
                    {
                        // The value goes through Quote before it is placed into the filter
                        // expression.
                        filter = $"EventKind = {pair.Value.Quote()}";
                    }
                    else
                    {
                        throw new ArgumentException("E5092-09: argument required.");
                    }
                    break;

                case "Instance":
                    if(pair.Value != null)
                    {
                        filter = $"Instance = {pair.Value.Quote()}";
                    }
                    else
                    {
                        throw new ArgumentException("E5092-10: argument required.");
                    }
                    break;

                case "Status":
                    // Status names parse case-insensitively and are compared by their integer
                    // value. Enum.TryParse also accepts a numeric string here.
                    if(Enum.TryParse<NotificationReceiptStatus>(pair.Value, ignoreCase: true, out NotificationReceiptStatus status))
                    {
                        filter = $"ReceiptStatus = {(int)status}";
                    }
                    else
                    {
                        throw new ArgumentException($"E5095-20: status filter invalid.");
                    }
                    break;

                default:
                    throw new NotSupportedException($"E5092-06: notification filter {pair.Key.Quote()} was not supported.");
            }

            return filter;
        }
        #endregion

        /// <summary>
        /// Carries the filter map in; its result is the array of matching notifications.
        /// </summary>
        class ReadEvent : WaitableEventTaskBase<IReadOnlyDictionary<string, string>, INotificationInfo[]>
        {
            public ReadEvent(IReadOnlyDictionary<string, string> parameters) : base(parameters)
            {
            }
        }

        /// <summary>
        /// Carries the info to insert.
        /// </summary>
        class UpdateEvent : WaitableEventTaskBase<INotificationInfo, INotificationInfo>
        {
            public UpdateEvent(INotificationInfo parameters) : base(parameters)
            {
            }
        }

        /// <summary>
        /// Holds its own key and status instead of a single parameters object; its bool result
        /// reports whether a row changed.
        /// </summary>
        class SetReceiptStatusEvent : WaitableEventTaskBase<bool>
        {
            public string Kind { get; }

            public string Instance { get; }

            public NotificationReceiptStatus Status { get; }

            public SetReceiptStatusEvent(string kind, string instance, NotificationReceiptStatus status)
            {
                Kind = kind;
                Instance = instance;
                Status = status;
            }
        }
        /// <summary>
        /// Implementation of INotificationInfo read from a row of the notifications table.
        /// </summary>
        class NotificationInfo : INotificationInfo
        {
            public string Kind { get; }

            public string Instance { get; }

            public string Content { get; }

            public DateTime EventTime { get; }

            public string Header { get; }

            public string Body { get; }

            public string Actions { get; }

            public NotificationReceiptStatus Status { get; }

            /// <summary>
            /// Rows read back from the table never ask to be captured.
            /// </summary>
            public bool ShouldCapture => false;

            public object Parameters { get; }

            /// <summary>
            /// String columns holding DBNull become null through the as-casts, and a null EventTime
            /// becomes default(DateTime). A row stored for a null instance returns an empty string
            /// here, not null.
            /// </summary>
            public NotificationInfo(DataRowView row)
            {
                Kind = row["EventKind"] as string;
                Instance = row["Instance"] as string;
                Content = row["Content"] as string;
                EventTime = row["EventTime"] == DBNull.Value ? default(DateTime) : (DateTime)row["EventTime"];
                Header = row["Header"] as string;
                Body = row["Body"] as string;
                Actions = row["Actions"] as string;
                Status = row.Row.IsNull("ReceiptStatus") ? default(NotificationReceiptStatus) : (NotificationReceiptStatus)row["ReceiptStatus"];
            }
        }
    }
}
