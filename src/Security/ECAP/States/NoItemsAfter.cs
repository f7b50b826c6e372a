namespace Security.ECAP.States;

/// <summary>
/// Marks protocol states in which no element may follow the implicit signature.
/// </summary>
internal interface NoItemsAfter
{
}
