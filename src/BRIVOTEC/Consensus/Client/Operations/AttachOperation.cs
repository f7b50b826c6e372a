/*
 * Attaches content under a consensus key as a mastered operation. After the base query finishes,
 * the Persisted kind moves to Attaching. That state sends one AttachMessage carrying the given
 * parameters to the first master-list member. A response to it is stored in AttachResponse and
 * marks the operation Succeeded. Other kinds are refused once the query completes, although
 * CreateInsert would carry the parameters for the MasterList kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations
{
	public class AttachOperation : MasteredOperation
	{
		public AttachmentKind Kind { get; }
		public AttachAction Action { get; private set; }

		private AttachParameters _givenparameters;
		private readonly Lazy<AttachParameters> _tobeattached;
		protected AttachParameters ToBeAttached => this._tobeattached.Value;
		private AttachOperation(ConsensusKey key)
			: base(key)
		{
			// The parameters are resolved on first use and cached from then on.
			this._tobeattached = new Lazy<AttachParameters>(this.ValidateToBeAttached);

			// Default parameters (by ctor)...
			this.Kind = AttachmentKind.Persisted;
		}
		public AttachOperation(ConsensusKey key, AttachParameters parameters)
			:this(key)
		{
			this._givenparameters = parameters ?? throw new ArgumentNullException("parameters");
		}
		public AttachOperation(ConsensusKey key, string contenttype, string index, byte[] content)
			:this(key)
		{
			this._givenparameters = new AttachParameters { ActionCode = AttachAction.Attach, ContentType = contenttype, Index = index, Content = content };
		}


		/// <summary>
		/// Keeps Action and the parameters' ActionCode equal; the chained return allows fluent
		/// construction.
		/// </summary>
		public AttachOperation WithAction(AttachAction action)
		{
			this.Action = action;
			this._givenparameters.ActionCode = action;

			return this;
		}


		private AttachParameters ValidateToBeAttached()
		{
			var result = this._givenparameters;
			return result;
		}


		protected override void EnterState(StateBase sold, StateBase snew)
		{
			base.EnterState(sold, snew);
			if( snew is Attaching ) { this.SendAttachRequest(); }
		}

		protected override InsertRequest CreateInsert()
		{
			var result = base.CreateInsert();
			if( this.Kind == AttachmentKind.MasterList ) { result.Attachments = new[] { this.ToBeAttached }; }
			return result;
		}

		/// <summary>
		/// Requests a single record, reading backward.
		/// </summary>
		protected override QueryMessage CreateQuery()
		{
			var qp = new QueryParameters
			{
				Direction = QueryDirection.Backward,
				Fetch = 1,
			};
			var result = base.CreateQuery();
			result.Parameters = qp;
			return result;
		}


		protected override void OnQueryComplete(Mastered mastered, QueryMessage queryresponse)
		{
			// Only the Persisted kind proceeds to sending the attach request.
			if( this.Kind == AttachmentKind.Persisted ) { this.SetState(new Attaching()); }
			else { throw new NotSupportedException($@"E4769-15: CUBE operation ATTACH kind not supported."); }
		}

		public AttachMessage AttachResponse { get; private set; }
		protected override void OnTransact(Message message)
		{
			// An AttachMessage counts only if it is a response and arrives while Attaching;
			// anything else goes to the base operation.
			if( (this.State is Attaching) && message is AttachMessage m && m.IsResponse )
			{
				this.AttachResponse = m;
				this.SetState(new Succeeded());
			}
			else { base.OnTransact(message); }
		}


		private void SendAttachRequest()
		{
			var m = new AttachMessage
			{
				Recipient = this.MasterList.Members.First(),
				Radicals = new List<AttachParameters> { this.ToBeAttached },
				Key = this.Key,
			};
			this.Send(m);
		}


		private class Attaching : StateBase { }
	}
}
