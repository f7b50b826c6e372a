/*
 * Produces network addresses by computing one from a network name and optional key, by loading
 * from an object form, or by registering. Save turns an address back into an object form.
 */
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Abstract
{
    public interface IAddressManager: IServiceProvider
    {
        IEnumerable<NetworkAddress> Addresses { get; }

        NetworkAddress Compute(string networkname, object key = null);
        NetworkAddress Load(object sform);
        NetworkAddress Register(object argument);
        object Save(NetworkAddress address);
    }
}
