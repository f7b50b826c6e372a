using System;
using System.Collections.Generic;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Exceptions;
using MIBEVIA.Services;

namespace MIBEVIA
{
  /// <summary>
  /// Submits the amounts of transfer and receive records
  /// to an account validation context.
  /// </summary>
  internal class ValidationProcedure
  {
    private readonly IAccountValidationContext _context;

    public ValidationProcedure(IAccountValidationContext context)
    {
      _context = context;
    }

    /// <summary>
    /// Transfers subtract their vouchers and receives add theirs. Manifests are skipped, and any
    /// other record throws.
    /// </summary>
    public virtual void Submit(Record record)
    {
      TransferRecord transfer = record as TransferRecord;
      if (transfer != null) { SubmitTransfer(transfer); return; }

      ReceiveRecord receive = record as ReceiveRecord;
      if (receive != null) { SubmitReceive(receive); return; }

      // do not validate these records
      if (record is ManifestRecord) { return; }

      throw new NotSupportedException($"E4565-08: VX record [{record}] unsupported.");
    }

    public void Submit(IEnumerable<Record> records)
    {
      // Records go to the context in order. An unsupported record stops the loop after the earlier
      // ones were already submitted.
      foreach (Record record in records) { Submit(record); }
    }

    private void SubmitTransfer(TransferRecord record)
    {
      // NOTE: this Transfer MUST be accounted before adding the 
      // NEW Receives, because this Transfer must remove the 
      // materials used in the Transfer.
      AddAmountsToContext(record, -1);
      return;
    }

    private void SubmitReceive(ReceiveRecord record)
    {
      AddAmountsToContext(record, 1);
      return;
    }

    private void AddAmountsToContext(FinancialRecord record, int factor)
    {
      foreach (Amount voucher in record.Vouchers)
      {
        _context.Add(voucher, factor);
      }
    }
  }



}
