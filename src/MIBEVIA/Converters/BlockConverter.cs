/*
 * Turns a block into one debug line and into a transaction summary. ToDebugString joins the
 * block's sequence, formatted ID, reference texts and voucher amounts, using the amount and record
 * converters for the formatting. GetTransactionInfo scans the records and notes which kind of
 * movement the block holds.
 */
using Common;
using System.Linq;
using System.Numerics;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Services;

namespace MIBEVIA.Converters
{
        public static class BlockConverter
        {
                public static string ToDebugString(this IBlockInfo binfo)
                {
                        Data.Block block = binfo.Block;
                        string s;
                        string references = null;
                        string amounts = null;
                        s = block.Records.Select(r => r.ToDebugString()).ToSeparatorList();
                        // Only the first financial record supplies the reference texts and the
                        // sign, while the amounts come from every financial record in the block.
                        // Without one, both strings stay null and print as empty columns.
                        FinancialRecord f = block.Records.OfType<FinancialRecord>().FirstOrDefault();
                        if (f != null)
                        {
                                if (f.References != null)
                                {
                                        // Only references of this type contribute their text.
                                        references = f.References.Where(r => r.TypeID == "urn:mibevia.net:reftext")
                                            .Select(r => r.TextContent)
                                            .ToSeparatorList();
                                }
                                amounts = block.Records.OfType<FinancialRecord>()
                                    .SelectMany(r => r.Vouchers)
                                    .ToAmountString(1);
                        }
                        // The columns are: '#' plus the sequence, right-aligned to 3, then the ID,
                        // then the references left-aligned to 12, then '-' for a transfer, '+' for
                        // a receive or a space otherwise, followed by the amounts.
                        return $"  {"#" + binfo.Block.Sequence.ToString(),3}│{Common.DigestFormatter.To20String(binfo.ID)}│{references,-12}│{((f is MIBEVIA.Data.TransferRecord) ? "-" : ( (f is MIBEVIA.Data.ReceiveRecord) ? "+" : " ")) }{amounts}";
                }

                public static AccountTransactionInfo GetTransactionInfo(this IBlockInfo binfo)
                {
                        AccountTransactionInfo atinfo = new AccountTransactionInfo();

                        // A later transfer or receive overwrites Vouchers and RecordType while the
                        // flags accumulate. A block holding both kinds therefore sets both flags
                        // but keeps the last record's vouchers. Records of other types leave the
                        // defaults.
                        foreach (var v in binfo.Records)
                        {
                                switch(v)
                                {
                                        case Data.TransferRecord tr:
                                                atinfo.WasTransferred = true;
                                                // ToList copies the vouchers into a new list owned
                                                // by the summary.
                                                atinfo.Vouchers = tr.Vouchers.ToList();
                                                atinfo.RecordType = "Transfer";
                                                break;

                                        case Data.ReceiveRecord rr:
                                                atinfo.WasReceived = true;
                                                atinfo.Vouchers = rr.Vouchers.ToList();
                                                atinfo.RecordType = "Receive";
                                                break;

                                        case Data.ManifestRecord mr:
                                                atinfo.RecordType = "Manifest";
                                                break;
                                }
                        }
                        return atinfo;
                }
        }
}
