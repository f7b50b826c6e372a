using System.Threading.Tasks;

namespace MIF;

/// <summary>
/// A source of management information: answers a path query with a result of record sets. The
/// MI manager accepts only objects of this interface for registration.
/// </summary>
public interface IMISource
{
    Task<MIResult> Query(MIQuery query);
}
