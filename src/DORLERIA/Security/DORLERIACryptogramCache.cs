/*
 * A process-wide cache that answers cryptogram decryption requests by passing each request to
 * registered handlers until one returns usable protection. Callers use the static RegisterHandler
 * and Lookup methods, and both only queue events on the single instance. The state machine then
 * runs ProcessRegisterHandler or ProcessDecrypt. Registration keeps the handler collection and
 * moves the object between Active and Inactive. A lookup copies the current handlers and tries
 * them one after another. The task returned by Lookup completes only when DecryptWork completes
 * the event, with a result or an error.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Security.Data;
using Common;
using Common.Collections;
using Common.Stateful;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace DORLERIA.Security
{
    public class DORLERIACryptogramCache : StatefulObject
    {
        /// <summary>
        /// Entered when a registration event leaves the handler collection empty.
        /// </summary>
        private class Inactive : StateBase { }
        /// <summary>
        /// Entered when a registration event leaves at least one handler registered; IsActive
        /// reports this state.
        /// </summary>
        private class Active : StateBase { }

        /// <summary>
        /// One event type serves both registering and unregistering, chosen by Remove, so both go
        /// through the same queue in the order they were sent.
        /// </summary>
        private class RegisterHandlerEvent : EventBase
        {
            public ICryptogramHandler Handler { get; }
            public bool Remove { get; }

            public RegisterHandlerEvent(ICryptogramHandler handler, bool remove)
            {
                Handler = handler;
                Remove = remove;
            }
        }

        /// <summary>
        /// Carries the CryptogramSource in and the IPublicationProtection out; callers await its
        /// task until Complete is called.
        /// </summary>
        private class DecryptEvent : WaitableEventTaskBase<CryptogramSource, IPublicationProtection>
        {
            public DecryptEvent(CryptogramSource parameters)
                : base(parameters)
            { }
        }


        //------------------------------------------------------

        private static Lazy<DORLERIACryptogramCache> _instance;
        /// <summary>
        /// Reading Instance forces the Lazy, so the first access after a Reset constructs a new
        /// cache with no handlers.
        /// </summary>
        public static DORLERIACryptogramCache Instance => _instance.Value;

        private readonly OrderedSet<ICryptogramHandler> _handlers;

        /// <summary>
        /// Reading this creates the instance if none exists yet, which can never be in the Active
        /// state because it has no handlers.
        /// </summary>
        public static bool IsActive => Instance.State is Active;


        /// <summary>
        /// Calls Reset so _instance is never null once the type is in use.
        /// </summary>
        static DORLERIACryptogramCache()
        {
            Reset();
        }

        private DORLERIACryptogramCache()
        {
            _handlers = new OrderedSet<ICryptogramHandler>();

            AddHandler<RegisterHandlerEvent>(ProcessRegisterHandler);
            AddHandler<DecryptEvent>(ProcessDecrypt);
        }


        protected bool Verbose => false;


        /// <summary>
        /// The Synchronized attribute makes concurrent Reset calls run one at a time. The old
        /// instance is disposed only if it was ever created, and a fresh Lazy takes its place, so
        /// handlers registered before the Reset are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Reset()
        {
            // release old statics...
            if (_instance?.IsValueCreated ?? false)
            {
                _instance.Value.Dispose();
            }

            // reset...
            _instance = new Lazy<DORLERIACryptogramCache>(() => new DORLERIACryptogramCache());
        }


        public static void RegisterHandler(ICryptogramHandler handler, bool remove)
        {
            Instance.QueueEvent(new RegisterHandlerEvent(handler, remove));
        }

        public static Task<IPublicationProtection> Lookup(CryptogramSource argument)
        {
            return Instance.QueueEvent(new DecryptEvent(argument)).Task;
        }


        /// <summary>
        /// Runs on the event queue. After each add or remove it derives the state from whether any
        /// handler remains, and it only calls SetState when the state actually changes.
        /// </summary>
        private void ProcessRegisterHandler(RegisterHandlerEvent e)
        {
            lock (_handlers)
            {
                if (e.Remove)
                    _handlers.Remove(e.Handler);
                else
                    _handlers.Add(e.Handler);

                // update state base on incoming event...
                if (_handlers.Any())
                {
                    if (!(State is Active))
                        SetState(new Active());
                }
                else
                {
                    if (!(State is Inactive))
                        SetState(new Inactive());
                }
            }
        }


        /// <summary>
        /// Fails the event directly only if copying the handlers or starting DecryptWork throws. On
        /// success the event is left open, because DecryptWork completes it later.
        /// </summary>
        private void ProcessDecrypt(DecryptEvent e)
        {
            var success = false;
            Exception error = null;

            try
            {
                ICryptogramHandler[] handlers;
                lock (_handlers)
                {
                    // Copying under the lock means handlers registered or removed while the awaits
                    // are running do not change the list being walked.
                    handlers = _handlers.ToArray();
                }

                DecryptWork(e, handlers);
                // DecryptWork is async void and returns at its first await, so this flag only
                // means the work was started, not that decryption succeeded.
                success = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!success)
            {
                e.Complete(error);
            }
        }




        /// <summary>
        /// Tries handlers in the snapshot order. A handler that throws is logged and skipped, and
        /// any other exception becomes the event's error. Complete is called exactly once at the
        /// end, with a null error when a result was set.
        /// </summary>
        private async void DecryptWork(DecryptEvent e, ICryptogramHandler[] handlers)
        {
            Exception error = null;
            IPublicationProtection result = null;

            try
            {
                foreach (var handler in handlers)
                {
                    IPublicationProtection pp;
                    try
                    {
                        pp = await handler.TryDecrypt(e.Parameters);
                    }
                    catch (Exception ex)
                    {
                        Warning(Verbose, "W5107-05: DORLERIA cryptogram handler failed:", ex);
                        continue;
                    }

                    // A null result or one whose IsAvailable is false moves on to the next handler
                    // rather than ending the search.
                    if (pp?.IsAvailable ?? false)
                    {
                        result = pp;
                        break;
                    }
                }

                if (result != null)
                {
                    e.Result = result;
                }
                else
                {
                    // Reached when no handlers are registered or none gave an available result.
                    // The message names the content key through DigestFormatter.
                    error = new ApplicationException("E5001-04: cryptogram " + DigestFormatter.To20String(e.Parameters.ContentKey) + " could not be decrypted.");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }
    }
}
