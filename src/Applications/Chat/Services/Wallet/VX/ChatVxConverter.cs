/*
 * Static helpers convert between the chat wallet's voucher amounts and MIBEVIA Amount values, and
 * build transfer data from a transfer request and its result.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;
using MIBEVIA;
using MIBEVIA.Converters;
using MIBEVIA.Data;

namespace Applications.Chat.Services.Wallet.VX
{
   /// <summary>
   /// Maps between the chat wallet's voucher types and the MIBEVIA library's types.
   /// </summary>
   internal class ChatVxConverter
   {
      /// <summary>
      /// Amount, unit and reference come from the request; only the coin comes from the result.
      /// </summary>
      public static TS4590TransferData BuildTransferMessage(string schemeuri, TransferParameters p, TransferResult r)
      {
         var td = new TS4590TransferData();
         td.Scheme = schemeuri;
         td.ReferenceText = p.ReferenceText;
         td.AmountText = p.Amount.AmountText;
         td.Unit = p.Amount.Unit;
         td.Coin = r.Coin;
         return td;
      }

      /// <summary>
      /// The amount text is taken from AmountConverter.ToAmountNumber, and the unit is copied
      /// unchanged.
      /// </summary>
      public static VoucherAmount Vx2VaAmount(Amount amount)
      {
         var result = new VoucherAmount();
         result.AmountText = AmountConverter.ToAmountNumber(amount);
         result.Unit = amount.Unit;
         return result;
      }

      public static Amount Va2VxAmount(VoucherAmount vamount)
      {
         return AmountConverter.ParseWithUnit(vamount.Unit, vamount.AmountText);
      }
   }
}
