/*
 * Tracks which protection-selector identifiers were requested, either by parameter or by a
 * received selector element. It maps them to a protection method once.
 */
namespace Security.ECAP.Implementation;

using System;
using System.Collections.Generic;
using System.Linq;
using Security.Methods;
using Security.Methods.Symmetric;

internal abstract class ECAProtocol03Protection : ECAProtocol02Parameters
{
    private readonly HashSet<long> _pmrequested;
    /// <summary>
    /// Evaluated on the first read of ProtectionSelector; identifiers added afterwards no longer
    /// change the chosen method.
    /// </summary>
    private readonly Lazy<object> _selector;

    public override object ProtectionSelector => this._selector.Value;

    protected ECAProtocol03Protection(ProtocolState initialstate)
    : base(initialstate)
    {
        this._pmrequested = new HashSet<long>();
        this._selector = new Lazy<object>(this.ValidateProtectionSelector);
    }

    protected override void ProcessProtectionSelector(Elements.ProtectionSelectorElement selector)
    {
        this.AddRequestedSelector(selector.Identifier);
    }

    /// <summary>
    /// Yields at most one element, and only for identifier 1; other requested values are kept but
    /// never sent.
    /// </summary>
    protected IEnumerable<Elements.ProtectionSelectorElement> GenerateProtectionSelector()
    {
        if (this._pmrequested.Contains(1L))
        {
            yield return new Elements.ProtectionSelectorElement()
            {
                Identifier = 1L,
            };
        }
    }

    protected override bool OnParameterSet(string key, object value)
    {
        if (key == "ProtectionSelector")
        {
            // Convert.ToInt64 accepts, for example, the int 1 or the string "1"; a null value
            // becomes 0, which selects no method.
            this.AddRequestedSelector(Convert.ToInt64(value));
            return true;
        }
        else
        {
            return base.OnParameterSet(key, value);
        }
    }

    protected void AddRequestedSelector(long value)
    {
        this._pmrequested.Add(Convert.ToInt64(value));
    }

    /// <summary>
    /// Identifier 1 selects Aes3056ProtectionMethod; any other set, including an empty one, gives
    /// null.
    /// </summary>
    private object ValidateProtectionSelector()
    {
        if (this._pmrequested.Contains(1L))
        {
            return new Aes3056ProtectionMethod();
        }
        else
        {
            return null;
        }
    }
}
