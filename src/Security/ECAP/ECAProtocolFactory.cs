/*
 * Creates the server, client, anonymous and authority ECAP terminals. Unless NoSerialization is
 * set, each is wrapped in a SerializationWrapper with the ECAP BER message serializer, so callers
 * get the same interface either way.
 */
using System;
using Security.Interfaces;
using Security.Serialization;

namespace Security.ECAP
{
    public class ECAProtocolFactory
    {
        public bool NoSerialization { get; set; }

        public ISecurityProtocolTerminal CreateServer(IServiceProvider principal)
        {
            var innerTerminal = new ECAProtocolServer(principal);
            return CreateWrapper(innerTerminal);
        }

        public ISecurityProtocolTerminal CreateClient(IServiceProvider principal, long protectionselector = 0)
        {
            var innerTerminal = new ECAProtocolClient(principal, protectionselector);
            return CreateWrapper(innerTerminal);
        }

        public ISecurityProtocolTerminal CreateAnonymous(IServiceProvider principal)
        {
            var innerTerminal = new ECAProtocolAnonymous(principal);
            return CreateWrapper(innerTerminal);
        }

        public ISecurityProtocolTerminal CreateAuthority(IServiceProvider principal)
        {
            var innerTerminal = new ECAProtocolAuthority(principal);
            return CreateWrapper(innerTerminal);
        }

        /// <summary>
        /// NoSerialization defaults to false, so wrapping is the default and the bare terminal is
        /// returned only when it is set to true.
        /// </summary>
        private ISecurityProtocolTerminal CreateWrapper(ISecurityProtocolTerminal terminal)
        {
            if (NoSerialization == false)
            {
                return new SerializationWrapper(terminal, new ECAPMessageBERSerializer());
            }
            else
            {
                return terminal;
            }
        }
    }
}
