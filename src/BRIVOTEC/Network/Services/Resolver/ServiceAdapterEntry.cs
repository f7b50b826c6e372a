/*
 * Tracks one adapter address for a service, together with a settable state and an expiration time
 * that can only move later.
 */
using BRIVOTEC.Network.Logical.Data;
using System;

namespace BRIVOTEC.Network.Services.Resolver
{
    public class ServiceAdapterEntry
    {
        public const double DefaultLifeTime = 60.0f;

        // properties

        public NetworkAddress AdapterAddress { get; }

        public ServiceAdapterState State { get; set; }

        /// <summary>
        /// Service expiration time.
        /// </summary>
        public DateTime ExpirationTime { get; private set; }

        // setup

        public ServiceAdapterEntry(NetworkAddress address)
        {
            AdapterAddress = address ?? throw new ArgumentNullException(nameof(address));
        }

        // services

        public bool SetExpirationTime(DateTime argument)
        {
            var modified = false;

            // A default argument means "now plus DefaultLifeTime". For example, if ExpirationTime
            // is T+30s and the call is made at time T with default, the argument becomes T+60s;
            // that is later, so it is stored and true is returned. An argument that is not later
            // than the current expiration is ignored and false is returned.
            if (default == argument)
                argument = DateTime.UtcNow.AddSeconds(DefaultLifeTime);

            if (ExpirationTime < argument)
            {
                ExpirationTime = argument;
                modified = true;
            }

            return modified;
        }
    }
}
