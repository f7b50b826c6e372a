/*
 * Runs a mastered query under a key with filters set by the caller. CreateQuery uses Parameters as
 * given when it is set and otherwise builds one from ContentType, Direction and Fetch, so those
 * three fields have no effect once Parameters is set.
 */
namespace BRIVOTEC.Consensus.Client.Operations
{
    using BRIVOTEC.Consensus.Client.Operations.Abstract;
    using BRIVOTEC.Consensus.Data;
    using BRIVOTEC.Consensus.Messages;
    using DRATAVEL.Data;
    using Common;

    /// <summary>
    /// CUBE Query operation.
    /// </summary>
    public class QueryOperation : MasteredOperation
    {
        public string ContentType;
        public QueryDirection Direction;
        public int Fetch;

        /// <summary>
        /// All the query's filters (time window, index); where null, the settings above.
        /// </summary>
        public QueryParameters Parameters;

        public QueryOperation(ConsensusKey key)
            : base(key)
        {
            // Without explicit Parameters, a query returns at most 3 results unless Fetch is
            // changed.
            this.Fetch = 3;
        }

        protected override QueryMessage CreateQuery()
        {
            QueryParameters parameters = this.Parameters ?? new QueryParameters
            {
                Direction = this.Direction,
                ContentType = this.ContentType,
                Fetch = this.Fetch
            };

            QueryMessage query = base.CreateQuery();
            query.Parameters = parameters;

            return query;
        }
    }
}
