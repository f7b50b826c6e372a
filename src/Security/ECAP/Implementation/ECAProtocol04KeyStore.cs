/*
 * Manages keys for one protocol instance. Services come from SP, and each key that is loaded,
 * created or computed here is registered, then deleted through IKeyStoreLoad at disposal.
 * Protection is built lazily from Secret, ProtectionSelector and Tweak, so these must be in place
 * before Protection is first read.
 */
namespace Security.ECAP.Implementation;

using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Serialization;

internal abstract class ECAProtocol04KeyStore : ECAProtocol03Protection
{
    private readonly Lazy<IKeyStore> _store;
    private readonly Lazy<ISecurityProtocolProtection> _protection;
    private readonly List<Key> _tobediscarded;

    protected IKeyStore Store => this._store.Value;

    /// <summary>
    /// Fetched from SP on every access, unlike Store, which is cached after the first use.
    /// </summary>
    protected Interfaces.KeyStores.IKeyStoreSecret KeyStoreSecret => this.SP.GetService<IKeyStoreSecret>();

    protected Interfaces.KeyStores.IKeyStoreLoad KeyStoreLoad => this.SP.GetService<IKeyStoreLoad>();

    protected override ISecurityProtocolProtection Protection => this._protection.Value;

    protected ECAProtocol04KeyStore(ProtocolState initialstate)
        : base(initialstate)
    {
        this._store = new Lazy<IKeyStore>(() => this.SP.GetService<IKeyStore>());
        this._protection = new Lazy<ISecurityProtocolProtection>(this.CreateProtection);
        this._tobediscarded = new List<Key>();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        Key[] dispose;
        // The list is copied and cleared under the lock, and the deletions run outside it; a
        // second Dispose therefore finds nothing to delete.
        lock (this._tobediscarded)
        {
            dispose = this._tobediscarded.ToArray();
            this._tobediscarded.Clear();
        }

        try
        {
            foreach (var key in dispose)
            {

                this.KeyStoreLoad.Delete(key);
            }
        }
        catch (ObjectDisposedException)
        {
            Log.Forward($"R3561-07: ECAP protocol [{this}] could not discard all security keys.");
        }
    }

    /// <summary>
    /// Returns its argument so that callers can register a key inline.
    /// </summary>
    protected Key CaptureToDiscard(Key key)
    {
        lock (this._tobediscarded)
        {
            this._tobediscarded.Add(key);
        }

        return key;
    }

    protected Key CreateEphemeral()
    {
        this.Trace("create emphemeral ...");

        return this.CaptureToDiscard(this.KeyStoreSecret.CreateEphemeral());
    }

    protected Key LoadKey(Elements.PublicKeyElement e)
    {
        this.Trace("load key ...");

        return this.CaptureToDiscard(this.KeyStoreLoad.LoadKey(e.RawData));
    }

    /// <summary>
    /// Requires a state implementing AcceptSecret. ServerStarted and AuthorityProcessFirstRequest
    /// pass (R2, R1) to CalculateSecret, while ClientStarted passes (R1, R2). Any other
    /// AcceptSecret state throws R3224-20, and states without AcceptSecret throw E3231-14.
    /// </summary>
    protected void CalculateSharedSecret()
    {
        if (this.State is States.AcceptSecret)
        {
            Key calculated;

            if (this.State is States.ServerStarted || this.State is States.AuthorityProcessFirstRequest)
            {
                calculated = this.KeyStoreSecret.CalculateSecret(this.R2, this.R1);
            }
            else if (this.State is States.ClientStarted)
            {
                calculated = this.KeyStoreSecret.CalculateSecret(this.R1, this.R2);
            }
            else
            {
                throw new InvalidOperationException($"R3224-20: ECAP was unable to calculate secret in state [{this.State}].");
            }

            this.Trace($"secret {calculated.ID.ToBase32()} computed.");

            // The result replaces Secret and is registered for deletion at disposal.
            this.Secret = this.CaptureToDiscard(calculated);
        }
        else
        {
            throw new InvalidOperationException($"E3231-14: ECAP state [{this.State}] does not allow shared-secret computation.");
        }
    }

    private ISecurityProtocolProtection CreateProtection()
    {
        return new ProtectionFactory(this.SP).CreateProtocolProtection(
            this.Secret,
            this.ProtectionSelector,
            this.Tweak);
    }
}
