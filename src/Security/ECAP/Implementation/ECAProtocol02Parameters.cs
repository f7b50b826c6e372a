/*
 * Turns SetParameter calls into OnParameterSet lookups and throws when no layer accepts the key.
 */
namespace Security.ECAP.Implementation;

using System;
using System.Linq;
using Common;

internal abstract class ECAProtocol02Parameters : ECAProtocol01State
{
    protected ECAProtocol02Parameters(ProtocolState initialstate)
        : base(initialstate)
    {
    }

    public override void SetParameter(string key, object value)
    {
        if (!this.OnParameterSet(key, value))
        {
            throw new ArgumentException($"E3231-15: ECAP instance [{this.GetType().Name}] does not support parameter {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
        }
    }

    /// <summary>
    /// Matches a data member by exact name, declared on the runtime type itself. Members inherited
    /// from base classes do not match, and their keys fall through to the base, which returns
    /// false.
    /// </summary>
    protected override bool OnParameterSet(string key, object value)
    {
        // fill in derived properties from base
        var type = this.GetType();

        var found = type
            .GetDataMembers()
            .Where(m => m.Name == key)
            .Where(m => m.Info.DeclaringType == type)
            .FirstOrDefault();

        if (found != null)
        {
            found.SetValue(this, value);
            return true;
        }
        else
        {
            return base.OnParameterSet(key, value);
        }
    }
}
