/*
 * Drives a two-step exchange for a consensus key. The first Transact moves the operation from
 * Initial to WaitForMaster, and entering that state sends an insert request. A MasterMessage then
 * moves it to Mastered, which sends a query to the first member of the received master list. When
 * the query reply arrives, it is stored in QueryResponse and OnQueryComplete moves to
 * QueryCompleted, which is a success state and so raises Completed. Subclasses can replace the
 * insert, the query, or what happens on Mastered and on query completion.
 */
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Consensus.Data;
using DRATAVEL.Data;
using BRIVOTEC.Security;
using Common;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Serialization;
using BRIVOTEC.Storage;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
{
    //
    // Intermediate CUBE operation for operations that involve replication to
    // all consensus nodes through mastered query.
    //
    public class MasteredOperation : ConsensusKeyOperation
    {
        #region States - MasteredInsertSummary

        protected class WaitForMaster : StateBase { }
        protected class Mastered : StateBase { }
        protected class QueryCompleted : Succeeded { }

        #endregion

        protected MasterMessage Master { get; private set; }
        /// <summary>
        /// Null until a MasterMessage has been received.
        /// </summary>
        protected MasterList MasterList { get { return Master?.List; } }

        public QueryMessage QueryResponse { get; private set; }

        public MasteredOperation(ConsensusKey key) : base(key)
        {
        }

        protected override void EnterState(StateBase sold, StateBase snew)
        {
            base.EnterState(sold, snew);

            // SetState has already assigned snew to State, so checking State here tests the new
            // state.
            if (State is WaitForMaster)
            {
                Send(CreateInsert());
            }
            else if (State is Mastered)
            {
                OnEnterMastered();
            }
        }

        protected virtual void OnEnterMastered()
        {
            Send(CreateQuery());
        }

        protected virtual InsertRequest CreateInsert()
        {
            InsertRequest insert;

            insert = new InsertRequest();
            insert.Key = Key;

            return insert;
        }

        /// <summary>
        /// Needs Master to be set; an empty member list makes First throw, and Transact turns that
        /// into Failed.
        /// </summary>
        protected virtual QueryMessage CreateQuery()
        {
            QueryMessage query;

            query = new QueryMessage();
            query.Recipient = MasterList.Members.First();
            query.Timestamp = BRIVOTEC.Security.TimestampFactory.GetNextTimestamp();
            query.Key = MasterList.ConsensusKey;

            return query;
        }

        /// <summary>
        /// Only the first Transact starts the exchange; later calls leave the state unchanged.
        /// </summary>
        protected override void OnTransactBefore()
        {
            if (State is Initial)
            {
                SetState(new WaitForMaster());
                return;
            }
        }

        protected override void OnTransact(Message message)
        {
            MasterMessage master;
            Mastered mastered;
            QueryMessage query;

            // A MasterMessage outside WaitForMaster, or a query reply outside Mastered, falls
            // through to the base handler. That handler fails the operation on a service status
            // and otherwise logs the message as unused.
            if (State is WaitForMaster && (master = message as MasterMessage) != null)
            {
                Master = master;
                SetState(new Mastered());
                return;
            }

            if ((mastered = State as Mastered) != null &&
                (query = message as QueryMessage) != null)
            {
                QueryResponse = query;
                OnQueryComplete(mastered, query);
                return;
            }

            base.OnTransact(message);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected virtual void OnQueryComplete(Mastered mastered, QueryMessage queryresponse)
        {
            SetState(new QueryCompleted());
        }

        /// <summary>
        /// One list instance is shared by every subclass, so adding to it would affect all
        /// operations.
        /// </summary>
        protected static readonly List<AttachResult> NoAttachments = new List<AttachResult>();
    }
}
