/*
 * Checks the signatures on a block, or on a given list, and decides whether the set is complete
 * for the records the block carries. VerifySignatures verifies all signatures concurrently. For
 * each one it looks up the signer credential, registered ones first and then the Lookup delegate,
 * and passes the configured block, block key, digests, scheme and balance amounts to a
 * SignatureFormatter. Valid signatures are counted per kind in a BlockSignatureStatus.
 * ValidateBlockSignatureStatus then checks those counts against rules chosen by record type and
 * mode. The With methods must be called before VerifySignatures, because each verification reads
 * the state they set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;
using OBTANOR = global::Serialization.OBTANOR;


#pragma warning disable CS1587 // XML comment is not placed on a valid language element

namespace MIBEVIA.Security {

	/// <summary>
	/// Computes a status for completness and validity of a block's signature list.
	/// </summary>
	/// <remarks>
	/// The priciple validation methods here are functions of the transaction type (rec or trans).
	///
	/// Status is "rules-based" validation that exercises all the signatures for completeness and correctness.
	/// </remarks>
	public class BlockSignatureStatus {

		/// <summary>
		/// Set from the rule check in ValidateBlockSignatureStatus, not only from the individual
		/// signature results.
		/// </summary>
		public bool IsValid;
		/// <summary>
		/// Per-signature failures and the rule failure, merged by CombineToOne.
		/// </summary>
		public Exception Error;

		public bool IsAccountSignaturePresent;

		public int NumberOfValidatorSignatures;

		/// <summary>
		/// Only kinds that had at least one valid signer added appear here.
		/// </summary>
		public IEnumerable<SignatureKind> Kinds => _kindsigners.Keys.Distinct();
		readonly Dictionary<SignatureKind, int> _kindsigners;

		public BlockSignatureStatus() {
			_kindsigners = new Dictionary<SignatureKind, int>();
		}

		/// <summary>
		/// Only a count per kind is kept and the signer is not stored, so two valid signatures from
		/// one credential count as two.
		/// </summary>
		public void AddSigner(SignatureKind kind, ICredential signer) {
			var n = _kindsigners.ContainsKey(kind) ? _kindsigners[kind] : 0;
			_kindsigners[kind] = n + 1;
		}

		/// <summary>
		/// Returns 0 for a kind that was never added, rather than throwing.
		/// </summary>
		public int GetSignerCount(SignatureKind kind) {
			var n = _kindsigners.ContainsKey(kind) ? _kindsigners[kind] : 0;
			return n;
		}

	}

	/// <summary> Validates the signatures on a block.
	/// </summary>
	public class BlockSignatureValidator {

		/// <summary>
		/// Uses ByteArrayComparer so a lookup matches on the bytes of the key identifier, not on
		/// the array reference.
		/// </summary>
		readonly Dictionary<byte[], ICredential> _credentials;
		IEnumerable<Data.Signature> _givensignatures;

		/// <summary>Values in the amounts to compute agains the given digest.</summary>
		public IEnumerable<Amount> BalanceAmounts { get; private set; }
		public Block Block { get; private set; }
		public byte[] BlockKey { get; private set; }
		/// <summary>Overide of the raw bytes of Block's balance records.</summary>
		public byte[] DigestOfBalance { get; private set; }
		/// <summary>Overide of the raw bytes of Block's vouchers.</summary>
		public byte[] DigestOfVouchers { get; private set; }

		/// <summary>
		/// Mode is a flag set, and each property tests one bit, so a single mode can enable both.
		/// </summary>
		public bool IsValidating => (BlockValidationMode.Validator & Mode) != 0;
		public bool IsMintCoin => (BlockValidationMode.MinterCoin & Mode) != 0;

		public string Label { get; private set; }

		public Func<CredentialData, System.Threading.Tasks.Task<ICredential>> Lookup {
			get;
		}

		public BlockValidationMode Mode {
			get;
		}

		/// <summary>
		/// The Validator-signature threshold used for transfer blocks and for mint-coin signature
		/// lists; one signature meets it.
		/// </summary>
		public int NumberOfValidatorSignaturesRequired => 1/*consensus!*/;

		public  IEnumerable<Data.Signature> Signatures {
			// Block signatures take precedence. A list from WithSignatures is used only when no
			// block is set, and an empty list is the last fallback.
			get=>Block?.Signatures ?? _givensignatures ?? new List<Data.Signature>();
		}

		public ISchemeManager Scheme { get; private set; }

		public BlockSignatureValidator(Func<CredentialData, System.Threading.Tasks.Task<ICredential>> lookup, BlockValidationMode mode = BlockValidationMode.AccountBook) {
			Lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
			Mode = mode;
			_credentials = new Dictionary<byte[], ICredential>(new ByteArrayComparer());
		}

		bool Verbose => false;

		#region Configuration Extensions

		public BlockSignatureValidator WithCredential(ICredential credential) {
			// A later credential with the same key identifier replaces the earlier one.
			_credentials[credential.KeyIdentifier] = credential;
			return this;
		}

		public BlockSignatureValidator WithBalanceAmounts(IEnumerable<Amount> bamounts) {
			BalanceAmounts = bamounts;
			return this;
		}

		public BlockSignatureValidator WithDigestOfBalance(byte[] dob) {
			DigestOfBalance = dob;
			return this;
		}


		public BlockSignatureValidator WithBlock(Block block) {
			Block = block;
			return this;
		}

		public BlockSignatureValidator WithBlockKey(byte[] blockkey) {
			BlockKey = blockkey;
			return this;
		}

		public BlockSignatureValidator WithScheme(ISchemeManager scheme) {
			Scheme = scheme;
			return this;
		}

		public BlockSignatureValidator WithSignatures(IEnumerable<Data.Signature> signatures) {
			_givensignatures = signatures;
			return this;
		}

		public BlockSignatureValidator WithLabel(string label) {
			Label = label;
			return this;
		}

		#endregion Configuration Extensions

		public async System.Threading.Tasks.Task<BlockSignatureStatus> VerifySignatures() {

			var result = new BlockSignatureStatus();
			var errors = new List<Exception>();

			// Materialized once so that index j matches the array from Task.WhenAll, which keeps
			// input order.
			var signatures = Signatures.ToList();

			// VerifySignature catches its own exceptions, so one failing signature does not fault
			// WhenAll or stop the others.
			var validv = await System.Threading.Tasks.Task.WhenAll(
				signatures.Select(async s => await VerifySignature(s))
				);

			for (int j=0; j<signatures.Count; ++j) {
				var s = signatures[j];
				var v = validv[j];

				if (validv[j].IsValid) {

					result.AddSigner(s.Kind, v.Signer);

					switch (s.Kind) {
					case SignatureKind.Account:
						result.IsAccountSignaturePresent = true;
						break;
					case SignatureKind.Validator:
						++result.NumberOfValidatorSignatures;
						break;
					}


				} else {

					// A check that returns false without throwing leaves Error null, so a generic
					// message naming the kind is recorded instead.
					errors.Add(v.Error ?? new ApplicationException("E5064-20: signature kind " + s.Kind.ToString() + " is NOT valid."));

				}

			}

			// Even when every signature verified, the set can still be rejected here because a
			// required kind is missing.
			var (isvalid, valerror) = ValidateBlockSignatureStatus(result);
			result.IsValid = isvalid;

			if (null != valerror) errors.Add(valerror);

			result.Error = errors.CombineToOne();

			// Verbose is false, so only failed validations are logged, at error severity.
			if (!result.IsValid || Verbose) {
				Log.Create(result.IsValid ? LogSeverity.trace : LogSeverity.error)
				.WithHeader("M5064-22: block " + (Block?.GetBlockTBSHash() ?? BlockKey)?.To20String()+ (Block != null ? " #" + Block.Sequence : "") + " signature validation "+ (result.IsValid ? "OK" : "FAILED") + " at " + (Label ?? Mode.ToString()) + ":")
				.WithFormattedData(result)
				.WithStackTrace()
				.Submit();
			}

			return result;
		}

		(bool isvalid, Exception error) ValidateBlockSignatureStatus(BlockSignatureStatus bss)  {

			// Starts false, so a path that sets nothing ends as invalid. One such path is no block
			// outside mint-coin mode.
			var isvalid=false;

			var errors = new List<Exception>();

			if (Block != null) {

				// The rule is picked in the order manifest, transfer, receive. A block with
				// manifest records is judged only by the manifest rule, even if it also holds
				// transfers.
				if (Block.Records.OfType<ManifestRecord>().Any()) {

					// Exactly one minter registration signature is required; zero or two both
					// fail.
					if (1 == bss.GetSignerCount(SignatureKind.MinterAccountRegistration)) {
						isvalid = true;
					} else {
						errors.Add(new ApplicationException("E5064-29: minter registration signature missing."));
					}

				} else if (Block.Records.OfType<TransferRecord>().Any()) {

					// Compares the Validator signer count with the threshold; with a threshold of
					// 1, one or more signatures pass.
					var accountok = NumberOfValidatorSignaturesRequired <= bss.GetSignerCount(SignatureKind.Validator);

					// Exactly one MinterCoin signature is required.
					var coinminterok = 1 == bss.GetSignerCount(SignatureKind.MinterCoin);

					// In Validator mode neither count is enforced, and the transfer block passes
					// this stage.
					if (IsValidating) {
						// Validator txe have request minters but no minter signatures.
						isvalid = true;
					} else {

						if (!accountok)
							errors.Add(new Exception("E5064-31: validator signature(s) were missing."));

						if (!coinminterok)
							errors.Add(new Exception("E5064-30: minter COIN signature was missing."));

						isvalid = accountok && coinminterok;

					}

				} else if (Block.Records.OfType<ReceiveRecord>().Any()) {

					// A receive block needs exactly one MinterTransition signature.
					var kindminterok = 1 == bss.GetSignerCount(SignatureKind.MinterTransition);

					if (!kindminterok) {
						errors.Add(new Exception("E5064-23: minter transition signature missing."));
					}

					isvalid = kindminterok ;

				} else {
					// A block with none of the three record kinds throws out of VerifySignatures
					// instead of producing an invalid status.
					throw new NotSupportedException();
				}

			} else {

				// they were given a list of signatures

				if (IsMintCoin) {

					// Without a block, only mint-coin mode has a rule: enough Validator
					// signatures.
					var consensusok = NumberOfValidatorSignaturesRequired <= bss.GetSignerCount(SignatureKind.Validator);

					isvalid = consensusok;

				} else {

					Log.Restraint("##### TODO: BLOCK unavailable in mode [" + Mode.ToString() + "], what is allowed?");

				}

			}

			// Applies on every path: a missing Account signature makes the result invalid even
			// when the kind rules passed.
			if (!bss.IsAccountSignaturePresent) {
				errors.Add(new Exception("E5064-32: account signature missing."));
				isvalid = false;
			}

			return (isvalid, errors.CombineToOne());

		}



		class SignatureStatus {

			public bool IsValid;
			public ICredential Signer;
			internal Exception Error;

		}

		async Task<SignatureStatus> VerifySignature(Signature s) {

			var result = new SignatureStatus();

			try {

				// A failed lookup or a verification exception, such as a signing time outside the
				// credential's validity, lands in Error and leaves IsValid false.
				result.Signer= await LookupSigner(s.SignerPublicKey);

				// A new formatter is built for each signature, because the account selector
				// differs per signature and VerifySignature overwrites the formatter's Timestamp.
				result.IsValid = new SignatureFormatter()
				.WithBalanceAmounts(BalanceAmounts)
				.WithDigestOfBalances(DigestOfBalance)
				.WithDigestOfVouchers(GetDigestOfVouchers())
				.WithAccountSelector(s.AccountSelector)
				.WithScheme(Scheme)
				.WithBlockKey(BlockKey)
				.WithBlock(Block)
				.VerifySignature(result.Signer, s);


			} catch (Exception ex) {
				result.Error = ex;
			}

			return result;
		}

		byte[] GetDigestOfVouchers() {
			// An explicit override wins. Otherwise the digest comes from the vouchers of the first
			// financial record in the block, or is null when there is none.
			return DigestOfVouchers ?? ((Block?.Records?.OfType<FinancialRecord>().FirstOrDefault() is FinancialRecord record) ? AmountConverter.ComputeDigestOfAmounts(record.Vouchers) : null);
		}

		async Task<ICredential> LookupSigner(CredentialData cdata) {
			var keyid = cdata.GetKeyIdentifier();

			// Registered credentials are checked first. The Lookup delegate is called only on a
			// miss, and its result is not added to the dictionary.
			if (!_credentials.TryGetValue(keyid, out var signer))
				signer = await Lookup(cdata);

			return signer;
		}

	}

}
