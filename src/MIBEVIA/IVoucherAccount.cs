/*
 * Contract for a voucher account: an identified, labelled account holding a credential, a balance
 * of amounts, manifest items and a sequence number, which is opened asynchronously, lists its
 * blocks, inquires about coins, builds transfers from amounts or references and takes incoming
 * transfer messages through Receive.
 */
namespace MIBEVIA;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Security;
using MIBEVIA.Services;

public interface IVoucherAccount
{
    byte[] AccountIdentifier { get; }

    string Label { get; set; }

    ICredential Credential { get; set; }

    IEnumerable<Amount> Balance { get; }

    string DebugState { get;}

    IEnumerable<ManifestItem> ManifestItems { get; set; }

    long Sequence { get; }

    string SchemeURI { get;  }

    Task Open();

    /// <summary>
    /// The filter defaults to null; pass a predicate to select particular blocks.
    /// </summary>
    IEnumerable<IBlockInfo> GetBlocks(Func<IBlockInfo, bool> filter = null);

    Task<CoinInfo> InquireCoin(byte[] coin);

    Task<TransferMessage> Transfer(params Amount[] amount);

    Task<TransferMessage> Transfer(
        IEnumerable<ReferenceElement> references, 
        IEnumerable<Amount> amount);

    Task<TransferMessage> Receive(TransferMessage message, bool decodeonly = false);
}
