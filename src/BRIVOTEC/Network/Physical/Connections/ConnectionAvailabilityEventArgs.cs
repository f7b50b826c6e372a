/*
 * Event data built from a connection monitor; IsAvailable is copied when the args are created, so
 * it keeps that value even if the monitor changes later.
 */
using System;
using BRIVOTEC.Network.Logical;

namespace BRIVOTEC.Network.Physical.Connections
{
    class ConnectionAvailabilityEventArgs : System.EventArgs
    {
        public NetworkAddress Address { get; }
        public bool IsAvailable { get; }

        public ConnectionAvailabilityEventArgs(ConnectionMonitor monitor)
        {
            Address = monitor.Address;
            IsAvailable = monitor.IsAvailable;
        }
    }
}
