namespace DORLERIA.Changes
{
    /// <summary>
    /// Decides for each change of a change set whether it is kept; the handler may also replace
    /// args.Change or set DisableRecurse.
    /// </summary>
    public delegate bool ChangeSetFilter(ChangeSetFilterArgs args);
}
