/*
 * Completes a publication protection by pulling its cryptogram from the repositories listed in a
 * CryptogramSource. It fails only if the protection is still unavailable afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Extensions;


namespace DORLERIA.Replication
    {
    public static class PublicationProtectionExtensions
        {
        /// <summary>
        /// Pulling all the missing pieces of the protection from one or multiple provided locations.
        /// </summary>
        public static async Task Pull(this DORLERIA.Security.IPublicationProtection pp, CryptogramSource cysource)
            {
            List<Exception> errors = default;

            // Requires a source whose Locations is a List<string> and whose ContentKey is set;
            // anything else throws NotSupportedException.
            if (cysource is CryptogramSource && cysource.Locations is List<string> locations && cysource.ContentKey is byte[] contentkey)
                {
                // Every location is tried in order, even after an earlier one succeeded. Each
                // failure is wrapped and collected instead of stopping the loop.
                foreach (string location in locations)
                    {
                    try
                        {
                        IRepositoryLocator locator = RepositoryManager.Lookup(location);
                        await pp.Pull(locator, contentkey);
                        }
                    catch (Exception ex)
                        {
                        errors = errors ?? new List<Exception>();
                        ex = new CryptogramRetrievalException($"W5000-03: failed to pull cryptogram {contentkey.To20String()} from {location.Quote()}.", ex);
                        errors.Add(ex);
                        }
                    }
		        }
            else
                {
                throw new NotSupportedException("E5000-06: key-source was not supplied.");
                }

            // finally it has to be available:

            if (pp.IsAvailable is false)
                {
                // Collected errors matter only if the protection is still unavailable. With no
                // errors, as with an empty location list, a plain retrieval exception is thrown;
                // otherwise all collected failures are thrown together.
                if (errors is null)
                    throw new CryptogramRetrievalException("E5000-05: cryptogram retrieval failed.");
                else
                    throw new AggregateException(errors);
                }
            }
        }
    }
