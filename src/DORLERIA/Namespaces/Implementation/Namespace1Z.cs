/*
 * Ends the namespace class chain with an empty abstract class and adds static messaging helpers.
 * One looks up a manifest reference by relation; the others build ChannelParameters. The three
 * GetChannelParameters overloads start from a message channel binding, an explicit security
 * context with one repository, or a user name resolved through a certificate resolver. Each sets
 * the security context, queue identifier and repository locators; the last also sets the anchor
 * kind to notification and fails when the user cannot be resolved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces.Implementation;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Namespaces.Implementation
    {
    public abstract class Namespace1Z
        : Namespace14Readiness
        {
        }
    }
namespace DORLERIA.Messages
    {
    public static class DORLERIAMessageConverter
        {
        /// <summary>
        /// Returns the publication identifier of the first reference whose relation matches by
        /// ordinal string equality, or null when none matches.
        /// </summary>
        public static string GetReference(this IPublicationManifest manifest, string relation)
            {
            return (from r in manifest.References where r.Relation == relation select r.PublicationIdentifier)
                .FirstOrDefault();
            }
        }
    }

namespace DORLERIA.Messages
    {
    public static class ChannelManager
        {
        public static ChannelParameters GetChannelParameters(MessageChannelBinding binding, 
            ICertificateManager certmgr)
            {
            ChannelParameters result = new ChannelParameters();
            result.Security = certmgr.LookupContext(binding.OwnerName, false);
            result.QueueIdentifier = binding.QueueIdentifier;
            var qrepos = binding.Repositories;

            // With no repositories on the binding, Repositories keeps the value ChannelParameters
            // was constructed with.
            if (qrepos != null)
                result.Repositories = (from r in qrepos select RepositoryManager.Lookup(r)).ToList();

            return result;
            }

        public static ChannelParameters GetChannelParameters(global::Security.Context.ISecurityContext security,
            IRepositoryLocator repository, string qid = null)
            {
            // Both arguments are required; the given repository becomes the only entry in a new
            // list.
            security = security ?? throw new ArgumentNullException("security");
            repository = repository ?? throw new ArgumentNullException("repository");

            ChannelParameters result = new ChannelParameters();

            result.Security = security;
            result.QueueIdentifier = qid;
            result.Repositories = new List<IRepositoryLocator>();
            result.Repositories.Add(repository);

            return result;
            }

        public static async Task<ChannelParameters> GetChannelParameters(
            string username, DORLERIA.Security.ICertificateResolver resolver, 
            string qid = null
            )
            {
            if (resolver == null)
                throw new ArgumentNullException("resolver");

            if (username == null)
                throw new ArgumentNullException("username");

            // The security context and the optional manifest entry both come from this single
            // lookup.
            CertificateLookupResult lresult = await resolver.Lookup(username, null);
            global::Security.Context.ISecurityContext security = lresult.Security;
            ChannelParameters cp;

            if (security != null)
                {
                // The security context's repository URIs go in first, followed by the manifest's;
                // each URI is then turned into a locator.
                Common.Collections.OrderedSet<string> repouris = new Common.Collections.OrderedSet<string>();
                repouris.AddRange(security.GetRepositoryURIs());

                IPublicationManifest manifest = lresult.ManifestEntry?.Manifest;
                if (manifest != null)
                    {
                    repouris.AddRange(manifest.Repositories);
                    }

                cp = new ChannelParameters();

                cp.AnchorKind = "notification";
                cp.Security = lresult.Security;
                cp.QueueIdentifier = qid;
                cp.Repositories = (from r in repouris select RepositoryManager.Lookup(r)).ToList();

                return cp;
                }
            // Reached only when the lookup gave no security context; the lookup's error becomes
            // the inner exception.
            throw new ApplicationException("E5000-08: user " + username.Quote() + " was not resolved.", lresult.Error);
            }
        }
    }
