/*
 * Carries a query answer: record sets, an error message and nested results from sources, each list
 * created on first use by the fluent With methods.
 */
using System.Collections.Generic;
using MIF.Abstract;
using MIF.Data;

namespace MIF;

public class MIResult : MIPDU
{
    public string ContainerPath;

    public string ErrorMessage;

    public string Origin;

    public List<MIRecordSet> RecordSets;

    public List<MIResult> Results;

    public MIResult()
    {

    }

    /// <summary>
    /// A null record set is ignored, so RecordSets stays null when nothing was added.
    /// </summary>
    public MIResult WithRecordSet(MIRecordSet rs)
    {
        if (rs != null)
        {
            RecordSets ??= new List<MIRecordSet>();

            RecordSets.Add(rs);
        }

        return this;
    }


    /// <summary>
    /// A null message keeps any earlier message rather than clearing it.
    /// </summary>
    public MIResult WithErrorMessage(string message)
    {
        ErrorMessage = message ?? ErrorMessage;

        return this;
    }

    public MIResult WithNestedResult(MIResult sourceresult)
    {
        Results ??= new List<MIResult>();

        Results.Add(sourceresult);

        return this;
    }

    public MIResult WithNestedResults(IEnumerable<MIResult> sourceresults)
    {
        Results ??= new List<MIResult>();

        Results.AddRange(sourceresults);

        return this;
    }
}
