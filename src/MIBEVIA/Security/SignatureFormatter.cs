/*
 * Builds and checks signatures over a BER sequence of to-be-signed content: signature kind, a
 * 32-byte block digest, kind-specific fields, timestamp and signer key identifier.
 * ComputeSignature hashes that content with SHA-256 and has the credential sign the digest.
 * VerifySignature rebuilds the content using the signature's timestamp, checks the digest, and
 * then checks the signer's validity window. Inputs are set through the With methods and must match
 * between signing and verifying, or the digests differ.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Common;
using Serialization.BER;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Diagnostics;

namespace MIBEVIA.Security
{
	/// <summary>A blocks signature template is convenient for populating the necessary restraint attributes.</summary>
	/// <remarks>
	/// "Restraints" (required inputs, and known optional inputs) could be specific to a sginature's kind, but are global to a Block at this time.
	/// </remarks>
	public class SignatureFormatter {

		public byte[] AccountSelector { get; private set; }

		public Block Block { get; private set; }

		public byte[] BlockKey {get; private set;}

		/// <summary>Values in the amounts to compute agains the given digest.</summary>
		public IEnumerable<Amount> BalanceAmounts { get; private set; }
		/// <summary>Overide of the raw bytes of Balance amounts.</summary>
		public byte[] DigestOfBalances { get; private set; }
		/// <summary>Overide of the raw bytes of Voucher amounts.</summary>
		public byte[] DigestOfVouchers { get; private set; }
		/// <summary>
		/// Every digest placed in the signed content must be exactly this length; GetDigest throws
		/// otherwise.
		/// </summary>
		public int DigestByteLength => 32;

		public bool IncludeCertificate { get; private set; }

		public ISchemeManager Scheme {
			get; private set;
		}

		public DateTime Timestamp { get; private set; }

		public SignatureFormatter() {
		}

		public bool Verbose => ClassTrace.IsTraceEnabled( typeof(VxSignatureVerboseTraceFlag));

		protected bool ShowCompute => ClassTrace.IsTraceEnabled(typeof(VxSignatureComputeTraceFlag));

		protected bool ShowVerify => ClassTrace.IsTraceEnabled(typeof(VxSignatureVerifyTraceFlag));

		public string GetSignerDebugName(ICredential credential, Signature signature) {
			string signername;

			switch (signature.Kind) {
			case SignatureKind.Account:
				// An Account signer is named by its derived account identifier. That needs Scheme
				// and a selector of 1 to 32 bytes, or ComputeAccountIdentifier throws.
				var accountid = AccountComputations.ComputeAccountIdentifier(Scheme.SchemeURI, signature.SignerPublicKey.GetKeyIdentifier(), AccountSelector);
				signername = "(" + signature.Kind.ToString()+", "+ accountid.To20String()+", "+ credential.DisplayName + ")";
				break;
			default:
				signername = "(" + signature.Kind.ToString() + ", " + credential.KeyIdentifier.To20String() + ", " + credential.DisplayName + ")";
				break;
			}
			return signername;
		}

		public SignatureFormatter WithScheme(ISchemeManager scheme) { Scheme = scheme; return this; }
		/// <summary>Sets the block which will be signed (instead of taking a raw blockkey.)</summary>
		public SignatureFormatter WithBlock(Block block) { Block = block; return this; }

		public SignatureFormatter WithBlockKey(byte[] blockkey) { BlockKey = blockkey; return this; }

		public SignatureFormatter WithAccountSelector(byte[] selector) { AccountSelector = selector; return this; }

		public SignatureFormatter WithBalanceAmounts(IEnumerable<Amount> bamounts) { BalanceAmounts = bamounts; return this; }

		public SignatureFormatter WithDigestOfBalances(byte[] dob) { DigestOfBalances = dob; return this; }

		public SignatureFormatter WithDigestOfVouchers(byte[] digestofvouchers) { DigestOfVouchers = digestofvouchers; return this; }
		public SignatureFormatter WithSignerCertificate(bool includecertificate) {
			IncludeCertificate = includecertificate;
			return this;
		}
		public SignatureFormatter WithTimestamp(DateTime ts) { Timestamp = ts; return this; }

		public Signature ComputeSignature(ICredential signer, SignatureKind kind) {

			var tbsnode = GetTBSContent(signer,kind);
			var tbsbytes = tbsnode.GetOuterBytes();

			var digest = tbsbytes.ToSHA256();

			var s = new Signature();
			s.Kind = kind;
			s.Timestamp = Timestamp;
			// Only the subject key identifier is carried, unless a certificate was requested; then
			// the full credential data is embedded.
			s.SignerPublicKey = !IncludeCertificate ? signer.GetSubjectKeyIdentifier() : signer.GetCredentialData();
			s.AccountSelector = AccountSelector;
			// The credential signs the SHA-256 digest, not the encoded bytes themselves.
			s.VerifyData =signer.ComputeSignatureHash(digest);

			if (Verbose || ShowCompute)
				Log.Create(LogSeverity.security).WithHeader("M5064-33: VX signature " + GetSignerDebugName(signer, s) + " computed:").WithData(tbsnode.ToPrettyString()).WithData(digest.ToBase32()).WithFormattedData(Block).WithFormattedData(s).Submit();

			return s;
		}

		/// <summary>Updates VerifyData property upon success.</summary>
		/// <returns>true iff. signature is determined to be valid</returns>
		public bool VerifySignature(ICredential signer, Signature signature) {

			// Copied in first because GetTBSContent encodes Timestamp; without it the rebuilt
			// content would not match what was signed.
			Timestamp = signature.Timestamp;

			var tbsnode = GetTBSContent(signer,signature.Kind);
			var tbsbytes = tbsnode.GetOuterBytes();

            byte[] digest = tbsbytes.ToSHA256();


            var isvalid = signer.ValidateSignatureHash(digest, signature.VerifyData);

			// Checked after the signature, so a correct signature made outside NotBefore..NotAfter
			// throws rather than returning false.
			if (!IsSigningTimeAcceptable(Timestamp, signer)) {
				throw new Exceptions.SignatureException("E5091-09: signing time exceeded credential " + signer.DisplayName.Quote() + " validity interval.");
			}

			if (Verbose || ShowVerify)
				Log.Create(!isvalid ? LogSeverity.error : LogSeverity.trace).WithHeader("M5064-73: VX signature "+GetSignerDebugName(signer, signature)+(isvalid ? "" : " NOT")+" verified:").WithData(tbsnode.ToPrettyString()).WithData(digest.ToBase32()).WithFormattedData(Block).WithFormattedData(isvalid).Submit();

			return isvalid;

		}

		/// <summary>Computes the data signed as input to the signing engine.hash. The signature itself is not part of the signed data.</summary>
		BERNode GetTBSContent(ICredential credential, SignatureKind kind) {

			var node = BERNode.CreateSequence();

			// Rejects an unset timestamp for both signing and verifying, because the timestamp is
			// part of the signed content.
			if (default == Timestamp)
				throw new ArgumentException("E5077-06: signature timestamp required.");

			// A set Block takes precedence over a raw BlockKey; either value must be 32 bytes.
			var blockkey = Block?.GetBlockTBSHash() ?? BlockKey;

			node.Nodes.Add(BERNode.CreateSignedInteger((int)kind));
			node.Nodes.Add(BERNode.CreateOctetString(GetDigest(blockkey)));

			switch (kind) {
			case SignatureKind.Account:
				// Only Account signatures include the selector, under context tag 0.
				node.Nodes.Add(BERNode.CreateContextSpecificValue(0, AccountSelector));
				break;
			}


			// Tag 1 holds the balance digest for Validator signatures or the voucher digest for
			// MinterTransition signatures. Other kinds hold neither, so those inputs are required
			// only for these two kinds.
			if (kind == SignatureKind.Validator) {
				node.Nodes.Add(BERNode.CreateContextSpecificValue(1, GetDigest(this.GetDigestOfBalance())));
			} else if (kind == SignatureKind.MinterTransition) {
				node.Nodes.Add(BERNode.CreateContextSpecificValue(1, GetDigest(DigestOfVouchers)));
			}

			// The element order is part of the signed format; reordering makes existing signatures
			// fail to verify.
			node.Nodes.Add(BERNode.CreateGeneralizedTime(Timestamp));
			node.Nodes.Add(BERNode.CreateOctetString(credential.KeyIdentifier));


			return node;
		}

		byte[] GetValidatorBalanceTBSHash(byte[] blockkey) {
			var tbs = new MIBEVIA.Data.Validation.ValidatorBalanceTBS();
			tbs.BlockKey = blockkey;
			tbs.DigestOfBalance = GetDigestOfBalance();

			var bytes = global::Serialization.OBTANOR.IS4450SerializerExtensions.SerializeToArray(new MIBEVIA.Serialization.BlockSerializer(), tbs);

			var digest = bytes.ToSHA256();

			return digest;
		}

		byte[] GetDigestOfBalance() {
			// An explicit digest wins over one computed from BalanceAmounts.
			return DigestOfBalances ?? AmountConverter.ComputeDigestOfAmounts(BalanceAmounts);
		}

		/// <summary>Enforces a digest length constraint.</summary>
		byte[] GetDigest(byte[] argument) {

			if (null == argument || argument.Length != DigestByteLength)
				throw new ArgumentException("E5076-16: invalid digest format.");

			return argument;
		}

		bool IsSigningTimeAcceptable(DateTime ts, ICredential signer) {
			// Both bounds are inclusive, so a timestamp equal to NotBefore or NotAfter is
			// accepted.
			return signer.NotBefore <= ts && ts <= signer.NotAfter;
		}


	}

}
