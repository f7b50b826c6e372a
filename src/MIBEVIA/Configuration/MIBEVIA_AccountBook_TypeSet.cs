/*
 * Supplies a fixed list of account book types through Common.ITypeSet. The list covers the block
 * and its record kinds, amounts, signatures, credential data, a transfer coin and the transfer
 * message.
 */
using System;
using System.Collections.Generic;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Validation;

using Common;

namespace MIBEVIA.Configuration
{
    internal class MIBEVIA_AccountBook_TypeSet : Common.ITypeSet
    {
        #region ITypeSet implementation

        public IEnumerable<Type> GetTypes()
        {
            return _types;
        }

        #endregion

        #region - Attributes -

        /// <summary>
        /// Static and shared by every instance. GetTypes returns this array itself rather than a
        /// copy. Its credential entries, X509CredentialData and SubjectKeyIdentifierData, are the
        /// forms that SecurityConverter produces and matches.
        /// </summary>
        private static readonly Type[] _types =
        {
            // MIBEVIA core message processing classes.
            typeof(Block),
            typeof(Record),
            typeof(FinancialRecord),
            typeof(ManifestRecord),
            typeof(TransferRecord),
            typeof(ReceiveRecord),
            typeof(ReferenceElement),
            typeof(BailmentDeclaration),
            typeof(Amount),
            typeof(Signature),
            typeof(X509CredentialData),
            typeof(SubjectKeyIdentifierData),
            typeof(ValidatorBalanceTBS),
            typeof(MIBEVIA.Data.Coins.TransferCoin),
            typeof(MIBEVIA.Messages.TransferMessage),
        };

        #endregion
    }
}
