/*
 * Gathers references to types from across MIBEVIA in one private static array: the message,
 * account book and consensus attachment type sets, service types, configuration parameters,
 * converters, data records and an exception. Naming each entry with typeof ties the list to those
 * types at compile time, so renaming or removing any of them breaks the build here.
 */
using System;

using Common;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Validation;
using MIBEVIA.Messages;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Configuration.Components
{
    // Core classes required by .NET and the MIBEVIA messaging packages.
    class MIBEVIA_COMMON_ComponentTypeSet
    {
        /// <summary>
        /// MIBEVIA_Message_TypeSet already yields MIBEVIA_AccountBook_TypeSet as its child set, so
        /// the account book types can be reached through that set and through their own entry.
        /// Interfaces such as ISchemeService sit alongside concrete classes.
        /// </summary>
        private static readonly Type[] _types =
        {
            // Primary message processing namespace.
            typeof(MIBEVIA_Message_TypeSet),
            typeof(MIBEVIA_AccountBook_TypeSet),
            typeof(MIBEVIA_ConsensusAttachment_TypeSet),

            // MibeVia service interfaces.
            typeof(MinterService),
            typeof(ValidatorService),

            // Configuration Parameters for the application.
            typeof(VxConfigurationParameters),

            // This interface does not have any attributes.
            typeof(Security.ICredentialX509),

            typeof(Diagnostics.MibeViaTraceFlag),

            typeof(MIBEVIA.Converters.RecordConverter),

            typeof(MIBEVIA.Data.Accounts.AccountOpenParameters),
            typeof(MIBEVIA.Data.Accounts.AccountTransactionInfo),
            typeof(MIBEVIA.Services.Abstract.AccountBase),
            typeof(MIBEVIA.Services.IBlockInfo),
            typeof(MIBEVIA.Converters.BlockConverter),
            typeof(MIBEVIA.Converters.SecurityConverter),

            typeof(ISchemeManager),
            typeof(ISchemeService),
            typeof(ISchemeManager),

            typeof(MIBEVIA.Serialization.VxDerSerializer),
            typeof(MIBEVIA.Data.Host.MinterGroupSummary),
            typeof(MIBEVIA.Converters.NetworkConverter),
            typeof(MIBEVIA.Data.Coins.TransferFormat),
            typeof(MIBEVIA.Converters.TransferDecoder),
            typeof(MIBEVIA.Data.Coins.CoinInfo),
            typeof(MIBEVIA.Exceptions.MembershipException),
        };
    }
}
