/*
 * Client side of ECAP. Start sends a Commitment holding the ephemeral key R1 and any requested
 * selectors. A Challenge then supplies the selectors and R2; the client derives the shared secret,
 * validates the challenge signature and keeps it as S2. It answers with a protected Response
 * signed as S3. If WantTicket stays true, a later Ticket is validated and its payload is kept
 * before the state becomes ClientReady.
 */
using System.Collections.Generic;
using Security.Interfaces;
using System;
using System.Linq;
using Security.ECAP.Elements;
using Security.ECAP.States;
using Security.ECAP.Messages;
using Common;
using Security.Exceptions;

namespace Security.ECAP
{
    class ECAProtocolClient : ECAProtocolBase, IECAProtocolClient
    {
        public override bool IsClient => true;

        public byte[] S2 { get; private set; }

        public byte[] S3 { get; private set; }

        public string ServiceIdentification { get; set; }

        public byte[] TicketPayload { get; private set; }

        public string NameRequested { get; set; }

        public byte[] OriginalCredential { get; set; }

        /// <summary>
        /// Setting it replaces GenerateCommitment: the supplied key becomes R1 and the state jumps
        /// to ClientStarted without producing a message; this is allowed only in ClientInitial.
        /// Reading it always gives null.
        /// </summary>
        public Key InjectedCommitment { get => null; set => ProcessInjectedCommitment(value); }

        public bool WantTicket { get; set; }

        /// <summary>
        /// Only a positive protectionselector adds a requested selector; 0 or a negative value
        /// requests none.
        /// </summary>
        public ECAProtocolClient(IServiceProvider principal, long protectionselector = 0) : base(principal, new ClientInitial())
        {
            WantTicket = true;
            if (protectionselector > 0)
                AddRequestedSelector(protectionselector);
        }

        protected override object StartOverride()
        {
            if (State is ClientInitial)
                return GenerateCommitment();
            return base.StartOverride();
        }

        /// <summary>
        /// Only a Challenge in ClientStarted or a Ticket in ClientResponseSent is handled; anything
        /// else goes to the base fallback, which throws.
        /// </summary>
        protected override object ProcessOverride(object m)
        {
            if (State is ClientStarted && m is Challenge c)
            {
                ProcessChallenge(c);
                return OnChallengeReceived();
            }
            else if (State is ClientResponseSent && m is Ticket t)
            {
                return ProcessTicket(t);
            }
            else
            {
                return base.ProcessOverride(m);
            }
        }

        /// <summary>
        /// Virtual hook; with WantTicket false the exchange ends at ClientReady right after the
        /// response, otherwise ClientResponseSent waits for a Ticket.
        /// </summary>
        protected virtual object OnChallengeReceived()
        {
            var m = SendResponse();

            if (WantTicket == false)
                SetState(new ClientReady());

            return m;
        }

        private object GenerateCommitment()
        {
            R1 = CreateEphemeral();

            var c = new Commitment();
            c.Elements.Add(new ClientEphemeralElement()
            {
                RawData = R1.RawData
            });

            c.Elements.AddRange(GenerateProtectionSelector());

            // Consumes outgoing number 0 even though the commitment carries no sequence element,
            // matching the 0 the server synthesizes, so the Response carries 1.
            CreateSequence();
            SetState(new ClientStarted());

            return c;
        }

        private void ProcessInjectedCommitment(Key value)
        {
            if (State is ClientInitial)
            {
                R1 = value;
                SetState(new ClientStarted());
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        private void ProcessChallenge(Challenge challenge)
        {
            foreach (var selector in challenge.Elements.OfType<ProtectionSelectorElement>())
            {
                ProcessProtectionSelector(selector);
            }

            // R2 has to be loaded before the shared secret is calculated and before Validate
            // verifies the challenge with R1 and R2.
            R2 = LoadKey(challenge.GetElement<ServerEphemeralElement>());
            CalculateSharedSecret();
            // The verified challenge signature is kept so SendResponse can bind the response to
            // it.
            S2 = Validate(challenge.Elements, null);

            SetState(new ClientChallengeProcessed());
        }

        /// <summary>
        /// Places the sequence element first and encrypts every element into one ProtectedElement.
        /// It signs the same plain list the server recovers after decryption and adds the signature
        /// outside the protection. ClientResponsePrepare is set first because SignElements accepts
        /// only that client state.
        /// </summary>
        private object SendResponse()
        {
            SetState(new ClientResponsePrepare());
            Response m;
            var elements = new List<Element>();

            elements.Add(CreateSequence());
            elements.Add(new CertificateElement(Local.GetEncodedCertificate()));

            if (ServiceIdentification != null)
            {
                elements.Add(new ServiceIdentificationElement()
                {
                    ID = ServiceIdentification
                });
            }
            if (NameRequested != null)
            {
                elements.Add(new NameRequestedElement()
                {
                    QualifiedName = NameRequested
                });
            }
            if (OriginalCredential != null)
            {
                elements.Add(new OriginalCredentialElement()
                {
                    EncodedCredential = OriginalCredential
                });
            }

            m = new Response();
            m.Elements.Add(ProtectElements(elements));

            // build signature, pre-protection
            S3 = SignElements(R1, elements, R2, S2);
            m.Elements.Add(new ImplicitSignature
            {
                RawData = S3
            });

            SetState(new ClientResponseSent());
            return m;
        }

        /// <summary>
        /// ClientTicketProcess is set first so Validate accepts a ticket without an implicit
        /// signature. Only the first TicketPayloadElement is used, and TicketPayload stays null
        /// when there is none. Returning null sends nothing further.
        /// </summary>
        private object ProcessTicket(Ticket ticket)
        {
            SetState(new ClientTicketProcess());
            Validate(ticket.Elements, null);
            SetState(new ClientReady());

            var payload = ValidatedElements.OfType<TicketPayloadElement>().FirstOrDefault();
            if (payload != null)
            {
                TicketPayload = payload.Payload;
            }

            return null;
        }
    }
}
