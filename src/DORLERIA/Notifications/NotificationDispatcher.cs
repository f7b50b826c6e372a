/*
 * Routes raised notifications through one static dispatcher instance, with most registry changes
 * and every raise handled as queued events. Raise queues a RaiseEvent. Its handler first calls the
 * raw-event handlers, then picks the acquirers whose kind filter matches, asks each for
 * INotificationInfo objects and queues one AcquiredEvent per info, which forwards it to the
 * app-event handlers. Acquirers are held in two dictionaries, one keyed by acquirer and one by
 * index, and a single combined regex built from all filters finds every match in one pass.
 * _syncroot guards these, the regex and both handler delegates, and the regex must be rebuilt
 * under that lock after each registry change. Translate does the same matching but awaits the
 * acquirers directly and returns their combined infos without queuing anything.
 */
using System;
using Common;
using System.Collections.Generic;
using Common.Stateful;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;
using DORLERIA.Notifications.Abstract;
using System.Threading;

namespace DORLERIA.Notifications
{
    /// <summary>
    /// Notification dispatcher is responsible for matching raised notifications to registered acquirers and handlers.
    /// </summary>
    public class NotificationDispatcher : StatefulObject
    {
        /// <summary>
        /// Guards _acquirers, _rxindex, _acquirermap, _rawevent and _appevent. This is needed
        /// because Translate and the AppEvent accessors reach that state from caller threads,
        /// outside the event queue.
        /// </summary>
        object _syncroot = new object();

        private NotificationDispatcher()
        {
            _rxindex = new Dictionary<int, AcquirerEntry>();
            _acquirers = new Dictionary<INotificationAcquirer, AcquirerEntry>();

            AddHandler<RegisterHandlerEvent>(ProcessRegisterHandler);
            AddHandler<RegisterAcquirerEvent>(ProcessRegisterAcquirer);
            AddHandler<UnRegisterAcquirerEvent>(ProcessUnRegisterAcquirer);
            AddHandler<RaiseEvent>(ProcessRaise);
            AddHandler<AcquiredEvent>(ProcessAcquired);
            AddHandler<ClearEvent>(ProcessClear);

            // BuildAcquirerMap throws unless the lock is held. With no acquirers yet, it produces
            // the pattern ^.
            lock(_syncroot)
            {
                BuildAcquirerMap();
            }
        }

        /// <summary>
        /// Event tracing is suppressed.
        /// </summary>
        protected override bool ShowEvents => false;

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(NotificationDispatcher));

        /// <summary>
        /// Writes only when condition is true, with the class name padded to 30 characters as a
        /// header.
        /// </summary>
        private static void Trace(bool condition, LogSeverity severity, string message)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader("[{0,-30}] {1}", nameof(NotificationDispatcher), message).Submit();
            }
        }

        #region static - instance management

        /// <summary>
        /// Created with the class, so every static API call shares this single instance and its
        /// queue.
        /// </summary>
        private static NotificationDispatcher Instance { get; } = new NotificationDispatcher();

        #endregion
        /// <summary>
        /// Raise a notification event with a general kind and specific instance.
        /// </summary>
        public static Task Raise(string kind, object instance = null, object content = null)
        {
            kind = kind ?? throw new ArgumentNullException(nameof(kind));

            // The event time is stamped by NotificationEventArgs here, at raise time rather than
            // when the queue processes the event.
            var args = new NotificationEventArgs(kind, instance, content);

            // The task completes when ProcessRaise completes the event: right away when no
            // acquirer matches, otherwise after every acquirer call has finished. This can be
            // before the queued AcquiredEvents reach the app handlers.
            return Instance.QueueEvent(new RaiseEvent(args)).Task;
        }
        /// <summary>
        /// Registered a notification handler that will inspect events and supply
        /// actionable - message forms of event notifications. The filter, if
        /// provided, should be a regular expression to match against the notification
        /// kind. This is the string supplied as the first parameter to the <see cref="Raise(string, object, object)"/>
        /// method. To cast a wide acquisition net have the <paramref name="filter"/> value be `(.*)` -- all
        /// values will pass.
        /// </summary>
        public static Task RegisterAcquirer(INotificationAcquirer acquirer, string filter, bool unregister)
        {
            // A removal (as a disposed acquirer asks) is the one UnRegisterAcquirer makes; the register event
            // carries the flag but its handler only adds.
            if (unregister)
            {
                return UnRegisterAcquirer(acquirer);
            }

            // The filter is a kind pattern where MakeRegex rewrites * and ? as wildcards; every
            // other character keeps its regex meaning.
            return Instance.QueueEvent(new RegisterAcquirerEvent(acquirer, unregister, filter)).Task;
        }
        /// <summary>
        /// Given the supplied <paramref name="kind"/>, <paramref name="instance"/> or <paramref name="content"/>,
        /// determine the appropriate acquirers (based upon Kind) and send the event data to each of them to
        /// acquire INotificationInfo[]. The combined results are returned.
        /// </summary>
        public static async Task<INotificationInfo[]> Translate(string kind, object instance = null, object content = null)
        {
            kind = kind ?? throw new ArgumentNullException(nameof(kind));

            var args = new NotificationEventArgs(kind, instance, content);
            // Matching runs on the caller's thread under _syncroot, not through the event queue.
            var entries = Instance.GetMatchingEntries(kind);

            // All matching acquirers run concurrently. If any of them throws, the await rethrows
            // and no results are returned; no match gives an empty array.
            var result = (await Task.WhenAll(entries.Select(e => e.Acquirer.GetInfo(args)))).SelectMany(e => e).ToArray();
            
            return result;
        }
        /// <summary>
        /// Unregister an existing acquirer -- If the specified acquirer is not found nothing happens.
        /// </summary>
        public static Task UnRegisterAcquirer(INotificationAcquirer acquirer)
        {
            // Removal goes through the queue like registration, so it takes effect once
            // ProcessUnRegisterAcquirer runs.
            return Instance.QueueEvent(new UnRegisterAcquirerEvent(acquirer)).Task;
        }
        /// <summary>
        /// Queue a clear request to the notification dispatcher.
        /// </summary>
        public static Task Clear()
        {
            return Instance.QueueEvent(new ClearEvent()).Task;
        }

        #region acquirer event handlers
        /// <summary>
        /// Register or re-register a data acquirer with an optional kind filter.
        /// </summary>
        private void ProcessRegisterAcquirer(RegisterAcquirerEvent e)
        {
            // A new acquirer gets the next index, starting at 1, recorded in both dictionaries; a
            // known acquirer keeps its index. The regex is rebuilt only when the filter differs. A
            // first registration with a null filter therefore changes nothing, since the entry's
            // filter starts null and MakeRegex skips null filters.
            lock (_syncroot)
            {
                if (!_acquirers.TryGetValue(e.Acquirer, out AcquirerEntry entry))
                {
                    _acquirers.Add(e.Acquirer, entry = new AcquirerEntry(++_lastacquirer, e.Acquirer));
                    _rxindex.Add(entry.Index, entry);
                }

                if (entry.Filter != e.Filter)
                {
                    entry.Filter = e.Filter;

                    BuildAcquirerMap();
                }
            }
            // Completed outside the lock, after the map reflects the new filter.
            e.Complete();
        }

        /// <summary>
        /// An unknown acquirer is ignored and the event still completes. A known one is dropped
        /// from both dictionaries and the regex is rebuilt, so its Q group disappears from later
        /// matches.
        /// </summary>
        private void ProcessUnRegisterAcquirer(UnRegisterAcquirerEvent e)
        {
            lock (_syncroot)
            {
                if (_acquirers.TryGetValue(e.Acquirer, out AcquirerEntry entry))
                {
                    _rxindex.Remove(entry.Index);
                    _acquirers.Remove(e.Acquirer);

                    BuildAcquirerMap();
                }
            }
            e.Complete();
        }
        #endregion

        #region notification api management section
        /// <summary>
        /// Adding and removing are queued and not awaited, so a handler takes effect when the queue
        /// processes its RegisterHandlerEvent, not when += returns.
        /// </summary>
        public static event NotificationEventHandler RawEvent
        {
            add { Instance.QueueEvent(new RegisterHandlerEvent(value, false)); }
            remove { Instance.QueueEvent(new RegisterHandlerEvent(value, true)); }
        }

        /// <summary>
        /// Unlike RawEvent, these changes apply at once on the calling thread under the lock.
        /// </summary>
        public static event NotificationInfoHandler AppEvent
        {
            add { Instance.RegisterAppEventHandler(value, false); }
            remove { Instance.RegisterAppEventHandler(value, true); }
        }

        private void RegisterAppEventHandler(NotificationInfoHandler value, bool unregister)
        {
            lock(_syncroot)
            {
                if(!unregister)
                {
                    _appevent += value;
                }
                else
                {
                    _appevent -= value;
                }
            }
        }

        /// <summary>
        /// Handler changes are made under the lock because InvokeGeneralHandler reads the delegate
        /// under the same lock.
        /// </summary>
        private void ProcessRegisterHandler(RegisterHandlerEvent e)
        {
            lock(_syncroot)
            {
                if (!e.Unregister)
                {
                    _rawevent += e.Handler;
                }
                else
                {
                    _rawevent -= e.Handler;
                }
            }
        }

        /// <summary>
        /// The raw notification event -- receives every raised notification.
        /// </summary>
        private NotificationEventHandler _rawevent;

        /// <summary>
        /// The acquired notification event -- receives the notification info produced by the acquirers.
        /// </summary>
        private NotificationInfoHandler _appevent;
        #endregion

        #region rasterize methods
        /// <summary>
        /// Dispatch a raised notification to the general handler and to the matching acquirers.
        /// </summary>
        private void ProcessRaise(RaiseEvent e)
        {
            var signal = false; // signalling event completion asynchronously.
            Exception exception = null;
            List<AcquirerEntry> entries;
            var kind = e.Parameters.Kind;

            // Raw handlers run first inside the try, so an exception from one skips acquisition
            // and completes the event with that exception.
            try
            {
                InvokeGeneralHandler(e);

                // choose notification acquirers: may be zero, one, or many:
                entries = GetMatchingEntries(kind);

                // With matches, completion moves to the continuation that runs after every
                // AcquisitionWork task ends. AcquisitionWork catches acquirer failures and returns
                // false, so those do not fault the raise.
                if (0 < entries.Count)
                {
                    Trace(true, $"M5094-07: kind {kind.Quote()} found {entries.Count} acquirers ...");

                    // Set before the continuation is attached so the finally block does not
                    // complete the event a second time.
                    signal = true;
                    Task.WhenAll(entries.Select(a => AcquisitionWork(a, e))).ContinueWith(t =>
                    {
                        Trace(true, $"M5094-07: acquisition tasks completed.");

                        e.Complete(t.Exception);
                    });
                }
                else if (ShouldUseDefaultInfo(kind))
                {
                    // Kinds starting with "dorleria:" or "chat:" that have no acquirer still reach
                    // app handlers, wrapped in a BasicNotificationInfo whose header, body and
                    // actions are null.
                    QueueEvent(new AcquiredEvent(e, new BasicNotificationInfo(e.Parameters)));
                }
                else
                {
                    // Any other unmatched kind is only logged, and nothing reaches the app
                    // handlers.
                    Warning(true, $"M5094-13: notification acquirer for {kind.Quote()} unavailable.");
                }
            }
            catch (Exception x)
            {
                Warning(true, $"W5115-03: notification dispatch acquisition error:", x);
                exception = x;
            }
            finally
            {
                // Covers the no-match paths and exceptions; the matched path is completed by the
                // continuation instead.
                if(!signal)
                {
                    // no acquisition pending -- complete the event now:
                    e.Complete(exception);
                }
            }
        }
       
        /// <summary>
        /// For example, filter "chat:*" at index 1 and "*" at index 2 give
        /// ^(?:(?=(?&lt;Q1&gt;chat:.*)$)|)(?:(?=(?&lt;Q2&gt;.*)$)|). Kind "chat:x" makes both Q1
        /// and Q2 succeed and returns both entries, while "mail" makes only Q2 succeed.
        /// </summary>
        private List<AcquirerEntry> GetMatchingEntries(string kind)
        {
            var matching = new List<AcquirerEntry>();

            lock (_syncroot)
            {
                // The regex is a sequence of optional lookaheads, one per acquirer, each anchored to
                // the whole kind, so every acquirer whose whole filter matches the whole kind has its
                // group succeed.
                var match = _acquirermap.Match(kind);

                // visit the named "quotient" groups:
                if (match.Success)
                {
                    foreach (var grp in match.Groups.OfType<Group>())
                    {
                        if (grp.Success)
                        {
                            // Group 0 and any other group whose name lacks the Q prefix are
                            // skipped; the digits after Q are the entry index.
                            if (grp.Name?.StartsWith("Q") ?? false)
                            {
                                // The index must still be present in _rxindex; the map and the
                                // index are both rebuilt and read under the same lock, so they
                                // agree.
                                if (int.Parse(grp.Name.Substring(1)) is int index && _rxindex.TryGetValue(index, out AcquirerEntry entry))
                                {
                                    matching.Add(entry);
                                }
                            }
                        }
                    }
                }
            }

            return matching;
        }

        /// <summary>
        /// Copies _appevent under the lock and invokes it outside the lock. A handler that throws
        /// is caught and only traced, and delegates after it in the chain are not called for this
        /// info.
        /// </summary>
        private void ProcessAcquired(AcquiredEvent e)
        {
            Exception error = null;
            NotificationInfoHandler handler = null;

            try
            {
                lock (_syncroot)
                {
                    handler = _appevent;
                }

                handler?.Invoke(this, e.Info);
            }
            catch (Exception x)
            {
                error = x;
            }
            finally
            {
                // Traced only when verbose: medium severity with "NO handler" or "forwarded" on
                // success, alert with "failed" and the error otherwise.
                Trace(Verbose, error == null ? LogSeverity.medium : LogSeverity.alert, $"R5094-09: notification {e.Info.Kind.Quote()} info dispatch {(error == null ? (handler == null) ? "NO handler" : "forwarded" : "failed")}:", error);
            }
        }

        /// <summary>
        /// Completes the event straight away, so the task from Clear finishes once the queue
        /// reaches it.
        /// </summary>
        private void ProcessClear(ClearEvent e)
        {
            e.Complete();
        }

        /// <summary>
        /// Copies the delegate under the lock so it can be invoked without holding the lock;
        /// handlers receive a null sender.
        /// </summary>
        private void InvokeGeneralHandler(RaiseEvent e)
        {
            var args = e.Parameters;
            NotificationEventHandler handler;

            lock (_syncroot)
            {
                handler = _rawevent;
            }

            if (handler != null)
            {
                Trace(Verbose, LogSeverity.debug, $"M5093-01: RAISE ({args.Kind}, {args.Instance}) ...");
                handler?.Invoke(null, args);
            }
            else
            {
                Trace(Verbose, LogSeverity.debug, $"W5093-02: RAISE ({args.Kind}, {args.Instance}) NO LISTENER.");
            }
        }

        /// <summary>
        /// Each returned info becomes its own AcquiredEvent carrying the originating RaiseEvent.
        /// The result is false for a null or empty array or a failed call, and true otherwise.
        /// </summary>
        private async Task<bool> AcquisitionWork(AcquirerEntry a, RaiseEvent e)
        {
            var result = true; // optimistic sentinel value

            try
            {
                var infos = await a.Acquirer.GetInfo(e.Parameters);

                if(infos != null && 0 < infos.Length)
                {
                    foreach(var info in infos)
                    {
                        QueueEvent(new AcquiredEvent(e, info));
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch(Exception x)
            {
                // The failure is logged and swallowed so one acquirer cannot fault the others or
                // the raise itself.
                Warning(true, $"W5094-08: DORLERIA notification {e.Parameters.Kind.Quote()} acquisition [{a.Acquirer.GetType().Name}] failed:", x);

                result = false;
            }

            return result;
        }

        #endregion

        #region regular expression methods

        private void BuildAcquirerMap()
        {
            // Enforces the lock because _acquirermap is replaced here and read by
            // GetMatchingEntries under the same lock.
            if (!Monitor.IsEntered(_syncroot))
            {
                throw new InvalidOperationException($"E5116-03: lock required.");
            }

            // Entries with a null filter produce no fragment and are dropped by OfType<string>.
            var quotients = _acquirers.Values.Select(MakeRegex).OfType<string>();

            // With no filters the pattern is ^, which has no named groups, so nothing is selected.
            _acquirermap = new Regex($"^{quotients.StringConcat()}");

            Trace(Verbose, $"M5094-06: BuildAcquirerMap with {_acquirers.Count} entries:", _acquirermap.ToString());
        }

        private string MakeRegex(AcquirerEntry entry)
        {
            string quotient = null;

            if (entry.Filter is string filter && IsValidRegex(filter))
            {
                // Only * and ? are rewritten. For example, "chat:*" becomes "chat:.*" and "a?c"
                // becomes "a.c". Other characters, "." included, keep their regex meaning, and an
                // existing ".*" becomes "..*", which needs at least one character.
                quotient = Regex.Replace(filter, "\\*|\\?", (m) =>
                {
                    switch (m.Value)
                    {
                        case "*": return ".*";
                        case "?": return ".";
                        default: return m.Value;
                    }
                });

                // Wraps the pattern in a lookahead anchored with $ and named Q plus the index. The
                // empty alternative lets the overall match carry on when this filter fails, so no
                // fragment consumes input and every one is tried at position 0.
                quotient = $"(?:(?=(?<Q{entry.Index}>{quotient})$)|)";
            }

            return quotient;
        }

        private bool IsValidRegex(string filter)
        {
            return true;
        }

        /// <summary>
        /// A case-sensitive prefix test picks the kinds that fall back to BasicNotificationInfo
        /// when no acquirer matches.
        /// </summary>
        private bool ShouldUseDefaultInfo(string kind)
        {
            return kind.StartsWith("dorleria:") ||
                kind.StartsWith("chat:");
        }

        #endregion

        #region support objects and event classes

        /// <summary>
        /// Not waitable; the RawEvent accessors queue it without waiting for it.
        /// </summary>
        private class RegisterHandlerEvent : EventBase
        {
            public NotificationEventHandler Handler { get; }

            public bool Unregister { get; }

            public RegisterHandlerEvent(NotificationEventHandler value, bool unregister)
            {
                Handler = value;
                Unregister = unregister;
            }
        }

        private class RegisterAcquirerEvent : WaitableEventTaskBase<int>
        {
            public INotificationAcquirer Acquirer { get; }

            public bool Unregister { get; }

            public string Filter { get; }

            public RegisterAcquirerEvent(INotificationAcquirer acquirer, bool unregister, string filter)
            {
                Acquirer = acquirer;
                Unregister = unregister;
                Filter = filter;
            }
        }

        private class UnRegisterAcquirerEvent : WaitableEventTaskBase<int>
        {
            public INotificationAcquirer Acquirer { get; }

            public UnRegisterAcquirerEvent(INotificationAcquirer acquirer)
            {
                Acquirer = acquirer;
            }
        }

        /// <summary>
        /// Completed by ProcessRaise, either directly or from the acquisition continuation.
        /// </summary>
        private class RaiseEvent : WaitableEventTaskBase<NotificationEventArgs, int>
        {
            public RaiseEvent(NotificationEventArgs parameters) : base(parameters)
            {
            }
        }

        /// <summary>
        /// Not waitable; Trigger links each info back to the raise that produced it.
        /// </summary>
        private class AcquiredEvent : EventBase
        {
            public INotificationInfo Info { get; }
            public RaiseEvent Trigger { get; }

            public AcquiredEvent(RaiseEvent e, INotificationInfo info)
            {
                Info = info;
                Trigger = e;
            }
        }

        private class ClearEvent : WaitableEventTaskBase<int>
        {
            public ClearEvent()
            {
            }
        }

        /// <summary>
        /// Index stays fixed for as long as the acquirer is registered and names its Q group;
        /// Filter is changed in place when the acquirer re-registers.
        /// </summary>
        private class AcquirerEntry
        {
            public int Index { get; }

            public string Filter { get; set; }

            public INotificationAcquirer Acquirer { get; }

            public AcquirerEntry(int index, INotificationAcquirer acquirer)
            {
                Index = index;
                Acquirer = acquirer;
            }
        }

        /// <summary>
        /// Adds nothing to the base, so only kind, instance, content and event time are filled.
        /// </summary>
        private class BasicNotificationInfo : NotificationInfoBase
        {
            public BasicNotificationInfo(NotificationEventArgs args) : base(args)
            {

            }
        }
        #endregion

        #region fields

        private readonly Dictionary<INotificationAcquirer, AcquirerEntry> _acquirers;
        /// <summary>
        /// Maps a Q group index back to its entry for GetMatchingEntries.
        /// </summary>
        private readonly Dictionary<int, AcquirerEntry> _rxindex;
        private Regex _acquirermap;
        /// <summary>
        /// Only ever increases, so an index freed by unregistering is never reused for another
        /// acquirer.
        /// </summary>
        private int _lastacquirer;
        #endregion
    }
}
