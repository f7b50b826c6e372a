using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// The workspace's registry of security contexts: the credentials its users logged in with and the public
    /// certificates of others, one context per certificate.
    /// </summary>
    public class DORLERIACertificateManager : ICertificateManager
    {
        private readonly List<ISecurityContext> _contexts;

        /// <summary>
        /// Opens the certificate content given to <see cref="LoadCertificate"/>.
        /// </summary>
        public IAONProtectionService Protection { get; }

        public DORLERIACertificateManager(IAONProtectionService protection)
        {
            Protection = protection ?? throw new ArgumentNullException(nameof(protection));
            _contexts = new List<ISecurityContext>();
        }

        public override string ToString() => GetType().Name;

        public IEnumerable<ISecurityContext> Contexts
        {
            get
            {
                lock (_contexts)
                {
                    return _contexts.ToArray();
                }
            }
        }

        /// <summary>
        /// A context for a certificate already registered returns the registered one, unless only the new one
        /// holds the private key: then it takes the registered one's place (a user who logs in after his public
        /// certificate was met).
        /// </summary>
        public ISecurityContext RegisterContext(ISecurityContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            lock (_contexts)
            {
                int index = _contexts.FindIndex(c => c.CertificateIdentifier == context.CertificateIdentifier);
                if (index < 0)
                {
                    _contexts.Add(context);
                }
                else if (context.HasPrivateKey && !_contexts[index].HasPrivateKey)
                {
                    _contexts[index] = context;
                }
                else
                {
                    context = _contexts[index];
                }
            }

            return context;
        }

        /// <summary>
        /// Of several contexts of one user name, one holding its private key is preferred.
        /// </summary>
        public ISecurityContext LookupContext(string username, bool allowpublic)
        {
            ISecurityContext result;

            lock (_contexts)
            {
                result = _contexts.Where(c => c.UserName == username)
                    .OrderByDescending(c => c.HasPrivateKey)
                    .FirstOrDefault();
            }

            if (result != null && !allowpublic && !result.HasPrivateKey)
            {
                result = null;
            }

            return result;
        }

        public Task<ISecurityContext> LookupContextAsync(string username)
        {
            return Task.FromResult(LookupContext(username, true));
        }

        public ISecurityContext LoadCertificate(Stream certdata)
        {
            return RegisterContext(Protection.Load(certdata));
        }
    }
}
