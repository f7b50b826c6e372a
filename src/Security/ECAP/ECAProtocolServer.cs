/*
 * Runs the server side of an ECAP exchange as a state machine that ProcessOverride drives. A
 * Commitment in ServerInitial, or an InjectedCommitment, puts the client key in R1 and creates R2.
 * It then computes the shared secret and returns a signed Challenge, leaving the server in
 * ServerWaitResponse. From there a Request yields a protected Status and moves to
 * ServerWaitRequest, where each further Request gets another Status. A Response is instead
 * validated against S2, and its elements are copied into properties. TicketCheckout is then called
 * and a Ticket is returned in ServerReady. Any other pair of state and message goes to the base
 * handler.
 */
namespace Security.ECAP;

using System;
using System.Collections.Generic;
using System.Linq;
using Security.Diagnostics;
using Security.Interfaces;

internal class ECAProtocolServer : ECAProtocolBase, IECAProtocolServer
{
    public override bool IsClient => false;

    public byte[] S2 { get; private set; }

    public byte[] S3 { get; private set; }

    public string ServiceIdentification { get; private set; }

    /// <summary>
    /// Must be set before a Response carrying a NameRequestedElement arrives, or
    /// ExtractResponseElements throws.
    /// </summary>
    public bool EnableNameRequested { get; set; }
    public string NameRequested { get; private set; }

    public byte[] OriginalCredential { get; private set; }

    /// <summary>
    /// Read after TicketCheckout runs, so a value set before or during checkout is wrapped into the
    /// Ticket; null sends a Ticket with no elements.
    /// </summary>
    public byte[] TicketPayload { get; set; }

    /// <summary>
    /// Setting this starts the exchange without a Commitment message: the key becomes R1 and the
    /// Challenge goes to _queuedresponse instead of being returned; reading it yields null.
    /// </summary>
    public Key InjectedCommitment
    {
        get => null;
        set => this.ProcessInjectedCommitment(value);
    }

    public Func<ISecurityProtocolTerminal, bool> TicketCheckout { get; set; }

    public ECAProtocolServer(IServiceProvider principal)
        : base(principal, new States.ServerInitial())
    {
    }

    /// <summary>
    /// Dispatch uses the pair of current state and message type; ServerWaitResponse accepts both a
    /// Request and a Response.
    /// </summary>
    protected override object ProcessOverride(object m)
    {
        if (this.State is States.ServerInitial && m is Messages.Commitment a)
        {
            return this.ProcessCommitment(a);
        }
        else if (this.State is States.ServerWaitResponse && m is Messages.Request c)
        {
            return this.ProcessFirstRequest(c);
        }
        else if (this.State is States.ServerWaitRequest && m is Messages.Request e)
        {
            return this.ProcessNextRequest(e);
        }
        else if (this.State is States.ServerWaitResponse && m is Messages.Response g)
        {
            return this.ProcessResponse(g);
        }
        else
        {
            return base.ProcessOverride(m);
        }
    }

    protected virtual object ProcessFirstRequest(Messages.Request request)
    {
        this.SetState(new States.ServerProcessFirstRequest());

        return this.SendCredentialStatus();
    }

    /// <summary>
    /// Returns one Status whose only element is the protected list. The list holds a sequence
    /// element, the two method offers when ShouldAllowRetry is true, and the reason if one is
    /// given. A first request with retry allowed therefore protects three items.
    /// </summary>
    private object SendCredentialStatus(SecurityReason reason = null)
    {
        var elements = new List<object>();
        elements.Add(this.CreateSequence());

        if (this.ShouldAllowRetry())
        {
            elements.Add(new Methods.PasswordMethod());
            elements.Add(new Methods.CryptokiMethod());
        }

        if (reason != null)
        {
            elements.Add(reason);
        }

        var status = new Messages.Status();
        status.Elements.Add(this.ProtectElements(elements));

        this.SetState(new States.ServerWaitRequest());

        return status;
    }

    private object ProcessNextRequest(Messages.Request request)
    {
        this.SetState(new States.ServerProcessSubsequentRequest());
        this.Validate(request.Elements);

        // fake default reason: invalid password
        var credential = this.ValidatedElements.GetElement<Elements.CredentialElement>();

        // Only "***" or null reaches the log, never the password text.
        Common.Log.Debug("TODO: validate: {0}", credential.Password != null ? "***" : null);

        // Each later request gets a Status with an InvalidCredentialReason, and the state returns
        // to ServerWaitRequest.
        return this.SendCredentialStatus(new Reason.InvalidCredentialReason());
    }

    private object ProcessCommitment(Messages.Commitment m)
    {
        // ServerStarted must be set first: CalculateSharedSecret accepts only AcceptSecret states,
        // and for ServerStarted it passes (R2, R1).
        this.SetState(new States.ServerStarted());
        this.Validate(m.Elements);
        this.R1 = this.CaptureToDiscard(this.LoadKey(m.GetElement<Elements.ClientEphemeralElement>()));

        return this.ProcessCommitmentContinue();
    }

    private void ProcessInjectedCommitment(Key r1)
    {
        this.SetState(new States.ServerStarted());
        // Unlike ProcessCommitment, nothing is validated and the key is not registered for
        // deletion.
        this.R1 = r1;
        this._queuedresponse = this.ProcessCommitmentContinue();
    }

    private object ProcessCommitmentContinue()
    {
        this.R2 = this.CreateEphemeral();
        this.CalculateSharedSecret();

        this.SetState(new States.ServerCommitmentOK());

        var challenge = new Messages.Challenge();
        var secondencryptedportion = new List<Elements.Element>();
        secondencryptedportion.Add(this.CreateSequence());

        secondencryptedportion.Add(new Elements.CertificateElement(this.Local.GetEncodedCertificate()));

        var firstplaintextportion = new Elements.ServerEphemeralElement[]
        {
            new Elements.ServerEphemeralElement()
            {
                RawData = this.R2.RawData
            }
        };

        // Element order is the server ephemeral key, then any protection selector, then the
        // protected portion, then the signature added below.
        challenge.Elements.AddRange(firstplaintextportion);
        challenge.Elements.AddRange(this.GenerateProtectionSelector());
        challenge.Elements.Add(this.ProtectElements(secondencryptedportion));

        // S2 covers the plaintext ephemeral element and the encrypted portion's elements before
        // protection, together with R1 and R2. ProcessResponse passes it to Validate.
        this.S2 = this.SignElements(this.R1, firstplaintextportion.Concat(secondencryptedportion), this.R2, null);

        challenge.Elements.Add(new Elements.ImplicitSignature()
        {
            RawData = this.S2
        });

        this.SetState(new States.ServerWaitResponse());

        // server is ready to proceed with authentication
        return challenge;
    }

    private object ProcessResponse(Messages.Response response)
    {
        if (!(this.State is States.ServerWaitResponse))
        {
            throw new InvalidOperationException($"E3507-22: ECAP response was unexpected in state [{this.State}].");
        }

        this.SetState(new States.ServerProcessResponse());
        this.S3 = this.Validate(response.Elements, this.S2);

        // fill response members
        this.ExtractResponseElements();

        // last call to create ticket payload
        if (this.TicketCheckout != null)
        {
            this.SetState(new States.ServerTicketCheckout());
            this.TicketCheckout(this);
        }

        // create and send ticket as response
        this.SetState(new States.ServerTicketPrepare());
        var ticket = new Messages.Ticket();

        if (this.TicketPayload != null)
        {
            var payload = new Elements.TicketPayloadElement()
            {
                Payload = this.TicketPayload
            };

            ticket.Elements.Add(this.ProtectElements([payload]));
        }

        this.SetState(new States.ServerReady());

        return ticket;
    }

    /// <summary>
    /// Later elements of the same kind overwrite earlier values. Certificate and sequence elements
    /// are passed over; anything unrecognized only logs a warning.
    /// </summary>
    private void ExtractResponseElements()
    {
        foreach (var element in this.ValidatedElements)
        {
            if (element is Elements.CertificateElement || element is Elements.SequenceElement)
            {
                continue;
            }

            if (element is Elements.ServiceIdentificationElement id)
            {
                this.ServiceIdentification = id.ID;
            }
            else if (element is Elements.NameRequestedElement nameRequested)
            {
                if (this.EnableNameRequested)
                {
                    this.NameRequested = nameRequested.QualifiedName;
                }
                else
                {
                    throw new InvalidOperationException($"E2268-11: ECAP name-requested is not supported by this instance.");
                }
            }
            else if (element is Elements.OriginalCredentialElement credential)
            {
                this.OriginalCredential = credential.EncodedCredential;
            }
            else
            {
                this.Warning($"W2268-10: ECAP response element [{element}] was unused.");
            }
        }
    }
}
