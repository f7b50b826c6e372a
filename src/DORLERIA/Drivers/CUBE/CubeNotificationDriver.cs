/*
 * Notification driver that keeps one listener connection per driver instance. It fans incoming
 * anchor attachment events out to callbacks registered per anchor key. The first callback for a
 * key adds a server subscription, and removing the last one drops it. The entry registry, guarded
 * by a lock on itself, survives the loss of the listener. When the listener closes while entries
 * remain, it is replaced and Reconnect resubscribes every registered key. A failed reconnect
 * discards the client and listener and retries five seconds later through TimerScheduler. Dispose
 * ends this cycle by setting _wasdisposed and cancelling the pending timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;

using CUBE4744;

using Security.Context;

using DORLERIA.Drivers.CUBE;
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Repositories;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Security;

using Common;

namespace DORLERIA.Drivers.CUBE
{
    // M4627-33
    public class CubeNotificationDriver
        : CubeDriverBase
        , INotificationService
    {
        // M4552-29: a dedicated connection for each driver instance (at least for now)
        private Lazy<Task<INotificationListener>> _listener;

        // M4607-37: a registry of anchorkeys, with a corresponding delegates.
        private readonly Dictionary<byte[], Entry> _entries;

        // M4655-04: when connection state, but connection was already spliced (disposed), unsubscribe errors are ignored.
        private bool _wasdisposed;

        // M4604-59: generated anew on each start of the driver
        protected string InstanceIdentifier
        {
            get
            {
                // The backing Lazy is static, so every driver instance in the process shares one
                // identifier, created on first use.
                return _instance.Value;
            }
        }

        protected Task<INotificationListener> Listener
        {
            get
            {
                return _listener.Value;
            }
        }

        protected override bool UseWebSocket
        {
            get
            {
                return true;
            }
        }

        public CubeNotificationDriver(RepositoryDriverParameters parameters)
            : base(parameters)
        {
            // ByteArrayComparer makes lookups compare anchor keys by content; the default comparer
            // for byte[] matches only the same array instance.
            _entries= new Dictionary<byte[], Entry>(new ByteArrayComparer());

            // This only installs a fresh Lazy; no connection is opened until Listener is first
            // read.
            InvalidateListener();

            Trace(Verbose, "M4555-06: notification driver created.");
        }

        protected override bool Verbose
        {
            get
            {
                return ClassTrace.IsTraceEnabled(typeof(CubeNotificationDriver));
            }
        }

        // M4593-14
        public void Dispose()
        {
            if (!_wasdisposed)
            {
                _wasdisposed= true;

                Trace(Verbose, "M4593-22: disposing ...");
                TimerScheduler.Instance.CancelTimeout(this);
                // A listener that is still connecting is left alone here; only a completed task is
                // released.
                if (_listener.IsValueCreated
                    && _listener.Value.IsCompleted)
                {
                    ReleaseListener(_listener.Value);
                    Trace(Verbose, "M4553-11: notification driver disposed.");
                }
            }
        }

        // M4553-07
        private void InvalidateListener()
        {
            // On the first call, from the constructor, _listener is still null, so the expression
            // gives false and nothing is released.
            if (_listener?.IsValueCreated??false)
            {
                ReleaseListener(_listener.Value);
            }

            _listener= new Lazy<Task<INotificationListener>>(ValidateListener);
        }

        private void ReleaseListener(Task<INotificationListener> task)
        {
            // An unfinished connect is released once it completes, through a continuation that
            // calls this method again.
            if (!task.IsCompleted)
            {
                task.ContinueWith(t => ReleaseListener(t));
                return;
            }

            // A faulted or cancelled connect has no listener to detach, so it is ignored.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                INotificationListener listener= task.Result;
                // The handlers are detached before Dispose, so a Closed event raised during
                // disposal no longer reaches OnClosed.
                listener.AnchorAttachment-= OnAnchorAttachment;
                listener.Closed-= OnClosed;
                listener.Dispose();
            }
        }

        // M4604-57: returns identifier for this DORLERIA instance
        private static string ValidateInstance()
        {
            byte[] keys;

            // The identifier is 16 bytes from a cryptographic random generator, encoded as Base32.
            keys= new byte[16];
            RandomNumberGenerator.Create().GetBytes(keys);
            return keys.ToBase32();
        }

        // M4553-29: create a new hub connection
        private async Task<INotificationListener> ValidateListener()
        {
            INotificationListener rc;

            // The listener is created with the process-wide instance identifier and hooked to both
            // events before the task completes.
            rc= await Client.CreateNotificationListener(InstanceIdentifier);
            rc.AnchorAttachment+= OnAnchorAttachment;
            rc.Closed+= OnClosed;

            Trace(Verbose, "M4553-09: using listener ["+rc+"].");
            return rc;
        }

        // M4553-11: convert supplied callback into a transport connection (transmitting sync state to Web)
        // M4615-02: value callback replaced by anchorkey, registry mapping all clients list
        public async Task RegisterListener(byte[] anchorkey, NotificationEventHandler callback)
        {
            bool justcreated;
            Entry entry;

            justcreated= false;
            lock (_entries)
            {
                // Only the first registration for an anchor key creates the entry and sets
                // justcreated; later registrations just add their callback to the existing entry.
                if (!_entries.TryGetValue(anchorkey, out entry))
                {
                    entry= new Entry(anchorkey);
                    _entries.Add(anchorkey, entry); // Warning: from now on. registration always succeeds.
                    justcreated= true;
                }

                entry.Callback+= callback;
            }

            // establish connection only.
            await Listener;

            // The subscribe request is sent only for a new entry. For example, two
            // RegisterListener calls for the same key send one subscribe.
            if (justcreated)
            {
                await SubscriptionControl(anchorkey, false);
                Trace(Verbose, "M4553-10: listener "+anchorkey.To20String()+" registered.");
            }
        }

        // M4553-14
        // M4615-43: replaced by anchorkey, registry maps all clients list
        public void UnRegisterListener(byte[] anchorkey, NotificationEventHandler callback)
        {
            bool wasempty;

            wasempty= false;
            lock (_entries)
            {
                Entry entry;

                if (_entries.TryGetValue(anchorkey, out entry))
                {
                    entry.Callback-= callback;
                    // HasClients turns false once the last delegate is removed, and that is when
                    // the entry is dropped.
                    if (!entry.HasClients)
                    {
                        _entries.Remove(anchorkey);
                        wasempty= true;
                    }
                }
            }

            // The unsubscribe is started without being awaited, so this method returns before the
            // server answers.
            if (wasempty)
                SubscriptionControl(anchorkey, true);
        }

        // M4553-16: trigger subscribe control on the Web
        private async Task SubscriptionControl(byte[] anchorkey, bool remove)
        {
            StreamKeySet keyset;
            SubscribeRequest request;

            keyset= new StreamKeySet().WithStreamKey(anchorkey);

            request= new SubscribeRequest();
            // Exactly one of Add and Remove carries the key set; the other is null.
            request.Add= !remove ? keyset : null;
            request.Remove= remove ? keyset : null;

            SubscribeResponse response= await Client.Subscribe(request);
        }

        // M4615-47
        private void OnAnchorAttachment(object? sender, CubeNotificationEventArgs args)
        {
            Entry entry;

            entry= null;

            Trace(Verbose, "M4553-11: listener "+args.AnchorKey.To20String()+" signalled ...");

            lock (_entries)
            {
                // Only the lookup holds the lock; the callbacks run after it is released.
                _entries.TryGetValue(args.AnchorKey, out entry);
            }

            // A notification for a key with no entry, for example after its last callback was
            // removed, is dropped.
            if (entry != null)
            {
                // trigger the handlers.
                entry.Trigger(this, new NotificationEventArgs("cube:attachment-notify", args.AnchorKey));
            }
        }

        // M4558-03
        private void OnClosed(object? sender, EventArgs e)
        {
            bool hasentries;

            lock (_entries)
            {
                hasentries= _entries.Count > 0;
            }

            // A close with no registered keys is only logged; nothing reconnects.
            if (hasentries)
            {
                if (!_wasdisposed)
                {
                    Warning(Verbose, "M4558-07: listener closed, trigger reconnect ...");
                    // The old listener is released and replaced by a new Lazy before Reconnect
                    // runs, so its read of Listener opens a fresh connection.
                    InvalidateListener();
                    Reconnect();
                }
                else
                {
                    Warning(Verbose, "M4558-07: listener closed with active subscriptions.");
                }
            }
            else
            {
                Warning(Verbose, "M4558-57: listener closed.");
            }
        }

        // M4558-05
        private async void Reconnect()
        {
            // As an async void method, any failure inside the try is sent to SetConnectionFailed
            // rather than left to escape.
            if (_wasdisposed) return;

            Trace(Verbose, "M4558-06: listener reconnecting ...");

            try
            {
                StreamKeySet keyset;
                INotificationListener listener;

                lock (_entries)
                {
                    // The key set is copied under the lock, so registrations made during the
                    // awaits do not change this request.
                    keyset= new StreamKeySet().WithStreamKeys(_entries.Keys);
                }

                SubscribeRequest qsubscribe;

                qsubscribe= new SubscribeRequest();
                qsubscribe.Add= keyset;

                SubscribeResponse response;

                response= await Client.Subscribe(qsubscribe);

                // Reading Listener here starts or joins the new connection; the reconnect is only
                // logged as done once that connection is available.
                listener= await Listener; // Note: Wait for all pending listeners.

                Trace(Verbose, "M4553-10: listener reconnected ["+listener+"].");
            }
            catch (Exception ex)
            {
                SetConnectionFailed(ex);
            }
        }

        // M4558-09: invalidate server connection, but do not reset any registers of the notifier!
        private void SetConnectionFailed(Exception ex)
        {
            // After Dispose nothing is invalidated or rescheduled, which ends the reconnect loop.
            if (!_wasdisposed)
            {
                Warning(Verbose, "W4558-08: notification driver connection error: [" + ex.GetType().Name + "]:", ex);
                // The client and the listener are both discarded, but _entries is kept so the next
                // Reconnect resubscribes every key. Dispose cancels the timeout set below, using
                // this driver as the key.
                InvalidateClient();
                InvalidateListener();

                // Reconnect in 5 seconds.
                TimerScheduler.Instance.SetTimeout(this, 5.0, Reconnect);
            }
        }

        // M4604-58: instance identifier
        private static readonly Lazy<string> _instance
            = new Lazy<string>(ValidateInstance);

        // M4615-51: anchorkek key registry
        private class Entry
        {
            public byte[] AnchorKey
            {
                get;
            }
            public event NotificationEventHandler? Callback;

            public bool HasClients
            {
                get
                {
                    // An event field becomes null once every handler is removed, so this reports
                    // whether any callback is left.
                    return Callback!=null;
                }
            }

            public Entry(byte[] anchorkey)
            {
                AnchorKey= anchorkey;
            }

            public void Trigger(INotificationService sender, NotificationEventArgs args)
            {
                NotificationEventHandler callback;

                // The delegate is copied first, so a concurrent removal cannot null it between the
                // check and the call.
                callback= Callback;
                if (callback != null)
                    callback(sender, args);
            }
        }
    }
}
