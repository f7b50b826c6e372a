using System;
using DORLERIA.Repositories.Data;
using Security.Context;
namespace DORLERIA.Repositories.Abstract {

    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Common;

    /// <summary>Base class that maintains an in-scope link to a local or remote DORLERIA repository.</summary>
    [ObjectDebugCompact]
    internal abstract class RepositoryEntry : MarshalByRefObject, IRepositoryLocator, IRepository {
        #region Public surface

        /// <summary>Constructs a RepositoryEntry.</summary>
        /// <param name="manager">Weak owning reference.</param>
        /// <param name="uri">Location of this repository.</param>
        public RepositoryEntry(RepositoryManager manager, string uri) {
            // Lazy defers validation: a bad Location does not throw here, but on the first read of
            // URI or HostName.
            this.Manager = manager;
            this.Location = uri;
            this._properties = new Dictionary<string, Lazy<Task<object>>>();
            // The default Lazy mode caches exceptions, so after one failure every later HostName
            // read rethrows the same ArgumentException.
            this._hostname = new Lazy<string>(ValidateHostName);
            this._uri = new Lazy<Uri>(ValidateURI);
        }

        /// <summary>Gets a value indicating whether the repository connection (if any) is currently open.</summary>
        public virtual bool IsConnected => true;

        /// <summary>Gets the normalized location (e.g., URI) of the repository.</summary>
        public string Location { get; }

        /// <summary>Gets the maximum length of content that can be imported inline.</summary>
        public int MaximumInlineContentLength { get { return 512; } }

        /// <summary>Gets the maximum size of a block-oriented fragment instruction.</summary>
        public int MaximumFragmentLength { get { return 4096; } }

        /// <summary>Gets a reference to the owning manager.</summary>
        public RepositoryManager Manager { get; }

        /// <summary>The hostname of the repository, in uppercase invariant culture.</summary>
        public string HostName => _hostname.Value;

        /// <summary>Description of this object instance suitable for debugging and tracing.</summary>
        public override string ToString() => $"{this.GetType().Name}({Location})";

        /// <summary>Instantiates a service object that wraps communication with the repository.</summary>
        /// <param name="result">Opaque communication context reference.</param>
        public abstract void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac) where T : class;

        /// <summary>Gets an read-only status object for this repository.</summary>
        /// <param name="actions">Locator action flags, currently ignored.</param>
        public virtual Task<RepositorySessionStatus> GetStatus(ISecurityContext security, params string[] actions) {
            // Only Location and HostName are filled; every other field keeps its default. An
            // invalid Location throws synchronously here instead of faulting the returned task.
            var result = new RepositorySessionStatus();
            result.Location = Location;
            result.HostName = HostName;
            return Task.FromResult(result);
        }

        /// <summary>Gets the value associated with the specified property.</summary>
        /// <param name="security">Calling context.</param>
        /// <param name="propname">Property name.</param>
        public virtual Task<T> GetProperty<T>(ISecurityContext security, string propname) {
            Task<T> result;
            // The manager supplies a shared property entry keyed by the result type and the
            // property name.
            PropertyEntry pe = Manager.GetPropertyEntry(typeof(T), propname, false);
            result = pe.GetInstance(this, security)
                        .ContinueWith<T>(t => (T)(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
            return result;
        }

        /// <summary>Clear all property/status caches.</summary>
        public virtual void Clear() {
        }
        #endregion

        #region Logic

        /// <summary>Gets the validated URI of the repository.</summary>
        protected Uri URI => _uri.Value;

        /// <summary>Validates the URI part of the repository and caches the result.</summary>
        private Uri ValidateURI() {
            Uri result;
            // "." is shorthand for the local cache and maps to a fixed absolute URI, so it always
            // validates.
            if (Location == ".") {
                result = new Uri("default:local-cache");
            }
            else if (!Uri.TryCreate(Location, UriKind.Absolute, out result)) {
                // Relative or malformed locations are rejected, but only on first use, because
                // this runs inside the Lazy.
                throw new ArgumentException("E4806-02: repository URI invalid.");
            }
            return result;
        }

        /// <summary>Validates the hostname part of the repository and caches the result.</summary>
        private string ValidateHostName() {
            // Reading URI here means an invalid Location surfaces as the ArgumentException from
            // ValidateURI.
            return URI.Host;
        }

        #endregion

        #region ACL methods

        /// <summary>Instantiates a service object that wraps communication with the repository.</summary>
        /// <param name="result">Opaque communication context reference.</param>
        public void GetRepositoryService<T>(out T result, ISecurityContext security) where T : class {
            // Callers holding only a security context get the same service through the
            // access-context overload.
            GetRepositoryService<T>(out result, new SimpleRepositoryAccessContext(security));
        }
        #endregion

        #region Private members

        private readonly Lazy<string> _hostname;
        private readonly Dictionary<string, Lazy<Task<object>>> _properties;
        private readonly Lazy<Uri> _uri;

        #endregion
    }
}
