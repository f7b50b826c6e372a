/*
 * Formats a record for debugging as its type name and, for transfers and receives, its voucher
 * amounts.
 */
using System.Linq;
using System.Text;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Converters
{
        public static class RecordConverter
        {
                public static string ToDebugString(this Record record)
                {
                        StringBuilder sb = new StringBuilder();
                        // The type name is padded to 20 characters inside brackets so that rows
                        // line up; other record types print only this part.
                        sb.AppendFormat("[{0,-20}]", record.GetType().Name);
                        switch (record)
                        {
                                case TransferRecord tr:
                                        sb.Append(" " + tr.Vouchers.Select(a => a.ToAmountString()).ToSeparatorList());
                                        break;
                                
                                case ReceiveRecord rr:
                                        sb.Append(" " + rr.Vouchers.Select(a => a.ToAmountString()).ToSeparatorList());
                                        break;
                        }
                        return (sb.ToString());
                }
        }
}
