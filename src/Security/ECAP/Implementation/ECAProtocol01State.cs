/*
 * Holds the current protocol state, requiring an Initial state at construction and tracing each
 * change.
 */
namespace Security.ECAP.Implementation;

using System;
using Security.ECAP.States;

internal abstract class ECAProtocol01State : ECAProtocol00Abstract
{
    private ProtocolState _state;

    protected sealed override ProtocolState State => this._state;

    protected ECAProtocol01State(ProtocolState initialstate)
    {
        // A null argument also fails this test and throws.
        if (initialstate is not Initial)
        {
            throw new ArgumentException($"E2197-14: initial protocol state required.");
        }

        this._state = initialstate;
    }

    protected void SetState(ProtocolState snew)
    {
        // Compares references, and every call in the server passes a new instance, so each such
        // change is traced and stored.
        if (this._state != snew)
        {
            this.Trace($"state [{ this._state.ToString().PadRight(30) }] ----> [{ snew?.ToString() }]");
            this._state = snew;
        }
    }
}
