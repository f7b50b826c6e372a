/*
 * Builds its message from the prefix E4062-07, then the transmission status code in brackets, then
 * the given text.
 */
using System;

using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Exceptions
{
    public class TransmissionErrorException : Exception
    {
        public TransmissionErrorException(
            TransmissionStatusCode statuscode, string message) :
            base("E4062-07: transmission status [" + statuscode + "]: " + message)
        { }
    }
}
