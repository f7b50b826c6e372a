using Common;
using Common.Stateful;
using System;
using System.Threading.Tasks;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MIBEVIA.Services.Abstract
{
    /// <summary>
    /// A VX service of one scheme (minter or validator) working under one credential: it reads
    /// the scheme's manifest once, then runs the service's own initialization; requests wait for
    /// that initialization.
    /// </summary>
    public abstract class ServiceBase : StatefulObject
    {
        private readonly Lazy<SchemeManager> _scheme;
        private readonly Lazy<Task> _initialization;

        public abstract ICredential Credential { get; }

        public abstract ServiceKind Kind { get; }

        public abstract string SchemeURI { get; }

        /// <summary>
        /// The scheme this service belongs to, reached at <see cref="SchemeURI"/>.
        /// </summary>
        public ISchemeManager Scheme => _scheme.Value;

        /// <summary>
        /// The scheme's manifest, read by the initialization (null before).
        /// </summary>
        public ISchemeManifest Manifest { get; private set; }

        protected ServiceBase()
        {
            _scheme = new Lazy<SchemeManager>(() => new SchemeManager(SchemeURI));
            _initialization = new Lazy<Task>(InitializeWork);
        }

        /// <summary>
        /// Initializes the service and waits for it; an initialization failure is thrown here.
        /// </summary>
        public void Initialize()
        {
            _initialization.Value.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Completes once the (single) initialization is done; faults when it failed.
        /// </summary>
        protected Task WaitInitialized() => _initialization.Value;

        protected abstract Task InitializeOverride();

        /// <summary>
        /// Registers this service's credential and kind at the scheme, and gives the scheme's
        /// answer.
        /// </summary>
        protected async Task<ServiceDisposition> ServiceRegistration()
        {
            var response = await Scheme.RegisterService(Credential, Kind);
            return response?.Disposition ?? ServiceDisposition.Unknown;
        }

        /// <summary>
        /// The credential's key identifier, shortened for log messages.
        /// </summary>
        protected string GetKeyID20() => Credential?.KeyIdentifier.To20String();

        private async Task InitializeWork()
        {
            Manifest = await Scheme.GetManifest();
            await InitializeOverride();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _scheme.IsValueCreated)
                _scheme.Value.Dispose();
            base.Dispose(disposing);
        }

        public override string ToString() => GetType().Name + "(" + GetKeyID20() + ")";
    }
}
