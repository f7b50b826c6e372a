/*
 * Builds its message as "E4062-11: service status [code]: " followed by the given text.
 */
using System;

using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Exceptions
{
    public class ServiceStatusException : Exception
    {
        public ServiceStatusException(
            ServiceStatusCode code, string message) :
            base("E4062-11: service status [" + code + "]: " + message)
        { }
    }
}
