using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Repositories.Data;

namespace DORLERIA.Repositories
{
    /// <summary>Lists and releases the streams a repository retains for a storage group.</summary>
    public interface IRetentionControl
    {
        Task<RetentionPolicyInfo> GetPolicyInfo(string storagegroup);
        /// <summary>The streams retained under a policy.</summary>
        Task<RetentionStreamCollection> GetStreamInfos(string policykey);
        /// <summary>Releases the streams of a storage group, so they may be purged.</summary>
        Task Unretain(string storagegroup, IEnumerable<byte[]> keys);
    }
}
