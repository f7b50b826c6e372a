/*
 * Validates an ordered chain of blocks against a scheme and keeps a running balance of amounts.
 * Each block goes through two steps. ValidateBlock checks the block's sequence number and its link
 * to the previous block, then records a ready state. AcceptBlock checks the scheme's unit and
 * fraction rules, verifies signatures, submits each record and advances the state. The manifest,
 * supported units, maximum denominator and accumulator are built lazily on first use.
 * SetInitialBalance must be called while the object is still in its initial state, before the
 * first block.
 */
using Common.Stateful;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using Amount = MIBEVIA.Data.Amount;
using Common;
using MIBEVIA.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MIBEVIA.Services
{
	public class ValidationContext:StatefulObject,IAccountValidationService,IAccountValidationContext
	{
		/// <summary>
		/// Filled only by SetInitialBalance; the accumulator factory reads this field when the
		/// accumulator is first used, not when the Lazy is created.
		/// </summary>
		Amount[] _initialbalance;
		Signature[] _initialsignatures;

		/// <summary>
		/// Reassigned by InvalidateAccumulator, so a fresh Lazy drops any previously built
		/// accumulator.
		/// </summary>
		Lazy<BalanceAccumulator> _accumulator;

		protected BalanceAccumulator Accumulator{
            get { return _accumulator.Value;}
        }

        private readonly Lazy<System.DateTime> _timestamp;
		public ISchemeManager Scheme{get;}
		public bool AllowBailment { get; }

		public IEnumerable<Amount> FinalBalance{
            get { return Accumulator.Amounts; }
		}
		private readonly Lazy<ISchemeManifest> _schememanifest;
		protected ISchemeManifest Manifest{
			get{ return _schememanifest.Value;}
		}
		private readonly Lazy<ICollection<string>> _unitssupported;
		protected ICollection<string> UnitsSupported{
			get{ return _unitssupported.Value;}
		}
		private readonly Lazy<long> _maximumdenominator;
		protected long MaximumDenominator{
			get{ return _maximumdenominator.Value;}
		}
		protected ICredential RequestorCredential { get; }
		protected ICredential ServiceCredential { get; }

		/// <summary>
		/// All three collaborators are required. The lazy fields are only wired up here, so nothing
		/// is fetched from the scheme until a property needs it.
		/// </summary>
		public ValidationContext (ISchemeManager scheme,ICredential service,ICredential requestor, bool allowbailment)
		{
            Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
            ServiceCredential = service ?? throw new ArgumentNullException(nameof(service));
            RequestorCredential = requestor ?? throw new ArgumentNullException(nameof(requestor));
			ID = Common.ObjectNumberFactory.GetNextID ();
			AllowBailment = allowbailment;
			InvalidateAccumulator ();
			// The unique time is taken on the first read of Timestamp, not at construction.
			_timestamp = new Lazy<DateTime> (()=>{ return Common.UniqueTimeSource.GetUniqueTime(); }); 			
			_schememanifest = new Lazy<ISchemeManifest> (ValidateSchemeManifest);
			_unitssupported = new Lazy<ICollection<string>> (ValidateUnitsSupported);
			_maximumdenominator = new Lazy<long> (ValidateMaximumDenominator);
		}
        public long ID { get; }
        public DateTime Timestamp { get { return _timestamp.Value; } }
        public override string ToString()
		{
			return base.ToString() + "(" + ID.ToString() + ")";
		}
		private ISchemeManifest ValidateSchemeManifest()
        {
            // Blocks on the asynchronous manifest fetch by reading Result; the first access to
            // Manifest waits for the scheme.
            return Scheme.GetManifest().Result;
		}
		private ICollection<string> ValidateUnitsSupported()
		{
            HashSet<string>
			result = new HashSet<string>(Manifest.GetSupportedUnits(),StringComparer.InvariantCulture);
			if (result.Count == 0)
                throw new ApplicationException("E5091-01: scheme " + Scheme.SchemeURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " no supported units were found.");
			return result;
		}
		private long ValidateMaximumDenominator()
		{
			string
			work = Manifest.ReadProperty("MaximumDenominator");
			long
			result;
			// An absent property falls back to 10000, while a present but non-numeric value throws
			// instead of using the default.
			if(work!=null)
			{
				if(!long.TryParse(work, out result))
					throw new SchemeManifestException("E5091-04: scheme manifest contains malformed [MaximumDenominator] value.",null);
			}
			else
			{
				result = 10000L;
			}
			return result;
		}
		private void InvalidateAccumulator()
		{
			_accumulator = new Lazy<BalanceAccumulator> (ValidateAccumulator);
		}
		private BalanceAccumulator ValidateAccumulator()
		{
			return new BalanceAccumulator (_initialbalance);
		}
		void IAccountValidationService.SetInitialBalance (IEnumerable<Amount> balance, IEnumerable<Signature> signatures)
		{
			if (State is StatefulObject.Initial) {
				// Null inputs become empty arrays, so the accumulator always starts from a
				// non-null sequence once this has run.
				_initialbalance=(balance!=null)?balance.ToArray():new Amount[]{};
				_initialsignatures = (signatures!=null)?signatures.ToArray():new Signature[]{};
			} else {
				throw new InvalidOperationException ("E4565-09: bad validation state.");
			}
		}
		/// <summary>
		/// Returns the hash of the last block processed, or null for an empty array. Sequence and
		/// link errors from ValidateBlock propagate unwrapped. Failures inside AcceptBlock are
		/// wrapped with the block's short digest.
		/// </summary>
		byte[] IAccountValidationService.AcceptBlocks (Block[] blocks)
		{
			byte[]
			id = null;
			for(int i = 0; i < blocks.Length;++i)
			{
				Block
				block = blocks[i];
				bool
				last = (blocks.Length == i+1);
				id = ValidateBlock(block);
				try{
					AcceptBlock(block,id,last);
				}catch(Exception e){
					throw new ValidatorArgumentException("E2054-26: VX validator block "+DigestFormatter.To7String(id)+" failed.",e);
				}
			}
			return id;
		}

		bool IAccountValidationContext.AllowBailment
		{
			get { return AllowBailment; }
		}
		void IAccountValidationContext.Add(Amount amount, int factor)
		{
			Accumulator.Add(amount, factor);
		}
		public bool AreFundsAvailable(IEnumerable<Amount> amount)
		{
			return Accumulator.AreFundsAvailable(amount);
		}

        /// <summary>
        /// Moves the state from Initial or AcceptedBlock to a ReadyToAccept subtype and returns the
        /// block's TBS hash. A later AcceptBlock then uses that hash as the chain link. In any
        /// other state, including after the final block, it throws.
        /// </summary>
        private byte[] ValidateBlock(Block block)
        {
            byte[] id;
            if (State is StatefulObject.Initial)
            {
                //block needs to be genesis block
                if (block.Sequence == 0)
                {
                    var genesis = new FirstBlock(block);
                    SetState(genesis);
                    id = SecurityConverter.GetBlockTBSHash(block);
                    return id;
                }
                else
                {
                    throw new ValidatorArgumentException("E2055-10: VX validator expected head block.", null);
                }
            }
            else if (State is AcceptedBlock current)
            {
                // Example: if the last accepted block has sequence 4, only sequence 5 passes, and
                // its Previous must equal the stored hash of block 4 byte for byte.
                if (current.Block.Sequence+1 != block.Sequence)
                    throw new ValidatorArgumentException("E2054-15: VX validator block sequence mismatch.", null);
                if (current.ID.SequenceEqual(block.Previous))
                {
                    var next = new SubsequentBlock(current, block);
                    SetState(next);
                    id = SecurityConverter.GetBlockTBSHash(block);
                    return id;
                }
                else
                    throw new ValidatorArgumentException("E2054-16: VX validator block sequence.", null);
            }
            throw new InvalidOperationException("E3197-01: VX validator state [" + State?.ToString() + "] unexpected.");
		}
		private byte[] ComputeBlockDigest(Block block)
		{
			Block
			work = new Block();
			work.Sequence=block.Sequence;
			work.Previous = block.Previous;
			work.Records = block.Records;
			return SecurityConverter.GetBlockTBSHash (work);
		}
		private Task<ICredential> CredentialLookup (CredentialData cdata)
		{
			byte[]
			keyid = SecurityConverter.GetKeyIdentifier (cdata);
			return Scheme.LookupCredential(keyid);
		}
        private void AcceptBlock(Block block, byte[] id, bool islast)
        {
            //current block must be in ready state
            if (!(State is ReadyToAccept ready) || !ready.CanAccept(block))
                throw new ValidatorArgumentException("E2055-05: VX validator was not ready to accept block.", null);

            // Scheme rules run before the state changes, so a rule failure leaves the context in
            // its ready state.
            AcceptSchemeRules(block);
            var current = new ValidatingBlock(id,block);
            SetState(current);
            BalanceAccumulator
             a = new BalanceAccumulator(Accumulator.Amounts);
            AmountConverter
            .WithRecords(a, block.Records);
            // The last block is verified in Root mode and earlier blocks in Branch mode.
            BlockSignatureStatus status = new BlockSignatureValidator(CredentialLookup,
                islast ? BlockValidationMode.Root : BlockValidationMode.Branch)
                .WithBalanceAmounts(a.Amounts)
                .WithCredential(RequestorCredential)
                .WithScheme(Scheme)
                .WithBlock(block)
                .VerifySignatures()
                .Result;
            if (status.IsValid == false)
                throw new ValidatorArgumentException("E5064-24: signature validation failed.", status.Error);
            //accept records if success
            AcceptRecords(current, block.Records, islast);
            if (islast)
                SetState(new FinalBlock(current));
            else
                SetState(new AcceptedBlock(current));
        }

        private void AcceptSchemeRules(Block block)
        {
            //can not accept if any units are not supported by the protocol within the scheme
            IEnumerable<Amount>
            amounts = block.Records.OfType<FinancialRecord>().SelectMany(r => r.Vouchers);
            // Every voucher of every financial record must pass all four checks; the first failure
            // throws.
            foreach (Amount amount in amounts)
            {
                if (!UnitsSupported.Contains(amount.Unit))
                    throw new ValidatorCheckException("E5091-05: unsupported unit " + amount.Unit.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
                //every denominator must divide the maximum denominator
                if (amount.Denominator != AmountConverter.GCD(MaximumDenominator, amount.Denominator))
                    throw new ValidatorCheckException("E5091-07: denominator not allowed.");
                // Zero and negative numerators are rejected, so every voucher amount is strictly
                // positive.
                if (0 >= amount.Numerator)
                    throw new ValidatorCheckException("E5091-06: invalid numerator.");
                //needs to be all amounts are fully reduced
                if (AmountConverter.GCD(amount.Denominator, amount.Numerator) > 1)
                    throw new ValidatorCheckException("E5091-08: unreduced fraction " + amount.Numerator.ToString()
                     + "/" + amount.Denominator.ToString() + ".");
            }
        }
		private bool IsMinterTransitionSignature(Signature signature)
		{
			return signature.Kind==SignatureKind.MinterTransition;
		}
		IEnumerable<Signature> ValidateSignaturesAvailable(IEnumerable<Signature> signatures)
		{
			// Null and empty inputs are rejected alike; otherwise the same sequence is returned.
			if(signatures==null||signatures.Any()==false)
				throw new Exceptions.ValidatorSignatureException("E2054-24: VX validator missing signatures.");
			return signatures;
		}
        /// <summary>
        /// Carries a block's hash and the block itself, so later states can check the sequence
        /// number and the link to the previous block.
        /// </summary>
        private abstract class BlockState:StatefulObject.StateBase
        {
            public readonly byte[] ID;
            public readonly Block Block;

            protected BlockState(byte[] id, Block block)
            {
                ID = id;Block = block;
            }
            /// <summary>
            /// Copies the hash and block forward, so AcceptedBlock and FinalBlock keep the values
            /// set while validating.
            /// </summary>
            protected BlockState(BlockState s)
            {
                ID = s.ID; Block = s.Block;
            }
        }

        /// <summary>
        /// Holds the block that passed the sequence and link checks, between ValidateBlock and
        /// AcceptBlock.
        /// </summary>
        private class ReadyToAccept:StatefulObject.StateBase
        {
            readonly Block _block;
            public ReadyToAccept(Block block) { _block = block; }
            public bool CanAccept(Block block){
                return ReferenceEquals(_block,block);
            }
        }

        private class FirstBlock : ReadyToAccept{
            public FirstBlock(Block block):base(block) { }
        }
        private class StartingBlock : ReadyToAccept{
            public StartingBlock(Block block):base(block) { }
        }
        private class SubsequentBlock : ReadyToAccept{
            public SubsequentBlock(AcceptedBlock previous, Block block):base(block){}
        }
        private class ValidatingBlock : BlockState{
            public ValidatingBlock(byte[] id, Block block):base(id,block) { }
        }
        private class AcceptedBlock : BlockState{
            public AcceptedBlock(ValidatingBlock validating):base(validating) { }
        }
        private class FinalBlock : BlockState{
            public FinalBlock(ValidatingBlock validating):base(validating) { }
        }

        /// <summary>
        /// Each record gets its own ValidationProcedure built on this context; the current and last
        /// arguments are not read here.
        /// </summary>
        private void AcceptRecords(BlockState current, IEnumerable<Record> records, bool last)
        {
            foreach (Record record in records)
            {
                var procedure = new ValidationProcedure(this);
                procedure.Submit(record);
            }
        }
    }
}
