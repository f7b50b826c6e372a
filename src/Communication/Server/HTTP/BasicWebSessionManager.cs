using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Security.Cryptography;

using Communication.Diagnostics;
using Communication.Interfaces;

using Communication.Server.HTTP.Implementation.Manager;
using Communication.Server.HTTP.Messages;

namespace Communication.Server.HTTP
{
    using Common;

    /// <summary>
    /// Session manager with host profiles and service bindings; the dictionaries and service lists
    /// are guarded by _syncroot.
    /// </summary>
    public abstract class BasicWebSessionManager : WebSessionManager0Z, IWebSessionManager
    {
        private HostProfile _defaulthost;

        public Boolean DisableExpiration { get; set; }

        public virtual Boolean IsShutdownInProgress => _disposed;

        private readonly Object _syncroot = new Object();

        private Boolean _disposed = false;
        private readonly Dictionary<String, HostProfile> _hosts = new Dictionary<string, HostProfile>();

        public BasicWebSessionManager() : base()
        {
            // Expiration is off by default, so the purge timer does nothing unless this is
            // cleared.
            DisableExpiration = true;
        }

        protected override void Dispose(Boolean disposing)
        {
            lock (_syncroot)
            {
                // Only the first Dispose call does the work; later calls fall through with
                // disposing false.
                if (!_disposed)
                {
                    _disposed = true;
                    disposing = true;
                }
                else
                { disposing = false; }
            }

            if (disposing)
            {
                base.Dispose(disposing);

                _hosts.Clear();
            }
        }

        public virtual Object GetService(Type stype)
        {
            Object service = null;

            // The manager itself satisfies any type it implements before registered providers are
            // asked.
            if (stype.IsAssignableFrom(this.GetType()))
            { service = this; }
            else
            {
                lock (_syncroot)
                {
                    // Providers are tried in the order added; type bindings are consulted only
                    // when none answers.
                    foreach (IServiceProvider provider in _serviceproviders)
                    {
                        service = provider.GetService(stype);

                        if (service != null)
                        {
                            break;
                        }
                    }

                    if (service == null)
                    { _servicebindings.TryGetValue(stype, out service); }
                }
            }

            return service;
        }

        public void AddSession(Object sessionobject)
        {
            if (sessionobject is IWebBrowserSession)
            { Add((IWebBrowserSession) sessionobject); }
            else
            { throw new System.ArgumentException(); }
        }

        private readonly Dictionary<Type, Object> _servicebindings = new Dictionary<Type, object>();
        private readonly List<IServiceProvider> _serviceproviders = new List<IServiceProvider>();

        public void AddService(IServiceProvider service)
        {
            lock (_syncroot)
            {
                _serviceproviders.Add(service);
            }
        }

        public IWebBrowserSession CreateAnonymous(Object context)
        {
            IWebBrowserSession session = this.CreateNew();

            SessionManifest manifest
                = this.ConvertToManifest(context);

            session.Attach(manifest);

            this.Add(session);

            return session;
        }

        public virtual IWebBrowserSession CreatePairing(Object pairarg)
        {
            throw new NotSupportedException();
        }

        public virtual IWebBrowserSession CreateAuthenticated(Object autharg)
        {
            Security.IPasswordAuthenticationContext pwcontext =
                autharg as Security.IPasswordAuthenticationContext;

            // Returns null for a non-password context and for any failure, including bad Base32 in
            // Opaque.
            if (pwcontext == null) return null;

            try
            {
                //
                //  OPAQUE: id for a specific "login" to a specific host, bundled with
                //      the login profile ID.
                //
                Byte[] authkey =
                    Base32Encoding.GetBytes(pwcontext.Opaque);
                //
                //  SESSION: create Server-side (SSD) dictionary for this session.
                //
                IWebBrowserSession session = this.CreateNew(authkey);

                this.Add(session);

                return session;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IWebBrowserSession Lookup(String id)
        {
            IWebBrowserSession session;
            Byte[] session_id;

            // Ids that are not valid Base32 give null without touching the cache or store.
            if(!NameValidation.ValidateBase32Identifier(id)
                || !Base32Encoding.TryGetBytes(id, out session_id))
            {
                session = null;
            }
            else
            {
                if ((session = this.TryGetSession(session_id)) == null)
                {
                    // On a cache miss the lookup runs as a queued event and this thread blocks
                    // until it is done.
                    session = this
                        .QueueEvent(new LookupEvent(session_id))
                            .WaitAndValidate().Result;
                }
            }

            return session;
        }

        public virtual void AddHostProfile(HostProfile profile, Boolean isdefault)
        {
            if (profile.HostName != null)
            {
                lock (_syncroot)
                {
                    // A later profile with the same host name replaces the earlier one; profiles
                    // without a name are skipped.
                    _hosts[profile.HostName] = profile;

                    if (isdefault)
                    {
                        _defaulthost = profile;
                    }
                }
            }
        }

        public virtual HostProfile GetHostProfile(String hostname)
        {
            HostProfile profile;

            //
            //  If the explicit reference FAILS ... or IS omitted,
            //  then we use the existing default reference.
            //
            if (String.IsNullOrEmpty(hostname)
                    || !_hosts.TryGetValue(hostname, out profile))
            { profile = _defaulthost; }

            if (profile == null)
            {
                throw new Exception("[XMYCEGBXY2] host profile not found for '" + hostname + "'; no default available.");
            }

            return profile;
        }


        public IWebBrowserSession Add(IWebBrowserSession session)
        {
            // Blocks the caller until the add event has been handled.
            return
                this.QueueEvent(new SessionAddEvent(session))
                    .WaitAndValidate().Result;
        }

        public void Persist(IWebBrowserSession session)
        {
            this.PersistItem(session, "$manifest", session.Manifest);
        }

        /** ISessionManager interface (from session).
        **/
        public void PersistItem(IWebBrowserSession session, String key, Object value)
        {
            this.OnPersistItem(session, key, value);
        }

        public virtual Object LoadItem(IWebBrowserSession session, String key)
        {
            // Without persistence support every item reads as null.
            if (this.IsPersistSupported)
            {
                return this.OnPersistLookup(session, key);
            }
            else
            {
                return null;
            }
        }

        public virtual void AddService(Type serviceType, Object obj)
        {
            lock (_syncroot)
            {
                if (_servicebindings.ContainsKey(serviceType))
                {
                    Common.Log.Warning("[BasicWebSessionManager] overwriting service binding [{0}].", serviceType.FullName);
                }

                _servicebindings[serviceType] = obj;
            }
        }

        public void SessionChanged(IWebBrowserSession session)
        {
        }

        protected virtual IWebBrowserSession CreateNew(Byte[] id = null)
        {
            id = this.CreateSessionID(id);

            IWebBrowserSession session = this.CreateSession(id);

            session.SetBlank();

            return session;
        }

        protected override IWebBrowserSession CreateForLoad(Byte[] id)
        {
            IWebBrowserSession session = null;

            if (this.IsPersistSupported)
            {
                session = this.CreateSession(id);

                session.PrepareForLoad();
            }
            return session;
        }

        protected override Object OnPersistLookup(IWebBrowserSession session, String key)
        {
            Object value = null;

            try
            {
                SessionManagerLookupRequest request
                        = this.CreateLookupRequest(session, key);

                SessionManagerLookupResponse response
                        = this.OnPersistLookup(request);

                if (response != null && response.Success)
                {
                    // Lookup errors, including deserialization failures, are logged and give null
                    // instead of throwing.
                    value
                        = this.SessionDataSerializer.Deserialize(response.ContentType, response.Content);

                    if (key == "$authentication")
                    { this.TraceAuthentication("M3018-10: WEB session [" + session + "] found authentication [" + value + "]."); }
                }
            }
            catch (Exception error)
            {
                String text = "E2396-02: session manager [" + this + "] lookup error [" + error.GetType().Name + "] ignored:";

                Common.Log.CreateWarning()
                    .WithHeader("{0}", text)
                    .WithExceptionData(error)
                    .Submit();
            }

            return value;
        }

        protected virtual void Drop(IWebBrowserSession session)
        {
            this.PersistExpire(session);
        }

        protected virtual void PersistExpire(IWebBrowserSession session)
        {
        }

        protected override void OnPersistItem(IWebBrowserSession session, String key, Object value)
        {
            SessionManagerWriteRequest request = null;

            Boolean load = this.IsPersistSupported;

            if (load)
            {
                request = this.CreatePersistRequest(session, key, value);

                // A null request from CreatePersistRequest skips the write silently.
                load = (request != null);
            }

            if (load)
            {
                if (ClassTrace.IsTraceEnabled(typeof(WebSessionAuthenticationTraceFlag)))
                {
                    Log.Debug("M3018-08: WEB manager [{0}] session [{1}] persist {2} value [{3}] ...", this, session, key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate), value);
                }

                this.OnPersistWrite(request);
            }
        }

        protected Byte[] CreateSessionID(Byte[] id)
        {
            if (id == null)
            {
                // New ids are 32 random bytes from a cryptographic generator; a supplied id of any
                // other length is logged but still used.
                id = new Byte[32];

                RandomNumberGenerator.Create().GetBytes(id);
            }
            else if (id.Length != 32)
            {
                Log.Warning("[BasicWebSessionManager] suspicious ID passed to [CreateSessionID].");
            }

            return id;
        }


        private void OnPurgeTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread; does nothing while expiration is disabled.
            if (!this.DisableExpiration)
            {
                this.Trace("session manager maintenance [{0}].");

                this.Purge();
            }
            else { }
        }

        protected virtual void Purge()
        {
        }
    }
}
