using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Messages;
using MIBEVIA.Security;

namespace MIBEVIA.Services.Abstract
{
    /// <summary>
    /// Validator service: checks an account's chain of blocks with a <see cref="ValidationContext"/>
    /// (order, links, scheme rules, signatures, funds) and signs the last block's key with the
    /// balance the chain ends in.
    /// </summary>
    public abstract class ValidatorService : ServiceBase, IValidatorService
    {
        public async Task<ValidationResponse> Validate(ValidationRequest request)
        {
            await WaitInitialized();

            var blocks = request?.Blocks?.ToArray();
            if (blocks == null || blocks.Length == 0)
                throw new ArgumentException("E5085-21: VX validator blocks required.");

            // The requestor is the account that signed the last block.
            var accountsig = (blocks[blocks.Length - 1].Signatures ?? new List<Signature>())
                .FirstOrDefault(s => s.Kind == SignatureKind.Account)
                ?? throw new Exceptions.ValidatorSignatureException("E5085-22: VX validator account signature missing.");
            var requestor = await GetCredential(accountsig.SignerPublicKey);
            var accountid = AccountComputations.ComputeAccountIdentifier(
                SchemeURI, requestor.KeyIdentifier, accountsig.AccountSelector);
            var allowbailment = await Scheme.IsBailmentAccount(accountid);

            using (var context = new ValidationContext(Scheme, Credential, requestor, allowbailment))
            {
                IAccountValidationService validation = context;
                validation.SetInitialBalance(null, null);
                var blockkey = validation.AcceptBlocks(blocks);

                var signature = new SignatureFormatter()
                    .WithScheme(Scheme)
                    .WithBlockKey(blockkey)
                    .WithBalanceAmounts(validation.FinalBalance)
                    .WithTimestamp(validation.Timestamp)
                    .ComputeSignature(Credential, SignatureKind.Validator);

                Trace(ShowEvents, "M5085-23: VX validator signed block " + blockkey.To20String() + ".");

                return new ValidationResponse { Signatures = new List<Signature> { signature } };
            }
        }

        /// <summary>
        /// A signer given by its certificate is taken as given; one given by its key identifier
        /// is looked up at the scheme.
        /// </summary>
        private async Task<ICredential> GetCredential(Data.Abstract.CredentialData cdata)
        {
            if (cdata is Data.Credentials.SubjectKeyIdentifierData keydata)
                return await Scheme.LookupCredential(keydata.KeyIdentifier)
                    ?? throw new Exceptions.ValidatorSignatureException("E5085-24: VX validator account credential not found.");
            return SecurityConverter.GetCredential(cdata);
        }
    }
}
