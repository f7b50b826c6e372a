/*
 * Keeps one exact rational sum per unit string, adds or subtracts amounts, and answers whether
 * requested amounts are covered by those sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Services
{
  using Common;

  /// <summary>
  /// Accumulates amounts, discriminating by unit.
  /// </summary>
  public class BalanceAccumulator
  {
    public readonly Dictionary<string, RationalNumber> _sums;

    public IEnumerable<Amount> Amounts => GetAmounts();

    public BalanceAccumulator()
    {
      _sums = new Dictionary<string, RationalNumber>();
    }

    public BalanceAccumulator(BalanceAccumulator existing)
    {
      _sums = new Dictionary<string, RationalNumber>(existing._sums);
    }

    public BalanceAccumulator(IEnumerable<Amount> amounts) : this()
    {
      if(amounts != null)
      {
        foreach (var amount in amounts) { Add(amount, 1); }        
      }
    }
    
    /// <summary>
    /// Factor must be +1 or -1, else ArgumentException; an unknown unit starts at zero. Example: a
    /// sum of 3/4 in unit X, then an amount of 1/2 with factor -1, leaves 1/4.
    /// </summary>
    public void Add(Amount amount, int factor)
    {
      if (1 != factor && -1 != factor) throw new ArgumentException();
      if (!_sums.TryGetValue(amount.Unit, out RationalNumber sum))
      {
        sum = RationalNumber.Zero;
      }
      RationalNumber value = new RationalNumber(amount.Numerator, amount.Denominator);
      _sums[amount.Unit] = sum.Add(value.Multiply(factor));
      return;
    }

    public void AddRange(IEnumerable<Amount> amounts, int factor)
    {
      foreach (var amount in amounts)
      {
        Add(amount, factor);
      }
    }
    
    /// <summary>
    /// With vouchers, each must be non-negative (a negative one throws ArgumentException) and
    /// covered alone, and their per-unit totals must be covered too: a balance of 5 with two
    /// vouchers of 3 passes one by one but fails on 6. Without vouchers, it only checks that no sum
    /// is negative.
    /// </summary>
    public bool AreFundsAvailable(IEnumerable<Amount> vouchers)
    {
      if (null != vouchers){
        if (vouchers.Any(v => !AreFundsAvailable(v))) { return false; }
        var requested = new BalanceAccumulator(vouchers);
        return requested._sums.All(e => e.Value <= (_sums.TryGetValue(e.Key, out RationalNumber sum) ? sum : new RationalNumber(0)));
      }
      return !_sums.Values.Any(v => v < 0);      
    }

    private string GetDisplayValue(RationalNumber value)
    {
      return value.ToString();
    }

    private bool AreFundsAvailable(Amount v)
    {
      var value = new RationalNumber(v.Numerator, v.Denominator);
      if (value < 0) { throw new ArgumentException("E2141-13: amount most be positive."); }
      if (!_sums.TryGetValue(v.Unit, out RationalNumber sum)) { sum = new RationalNumber(0); }
      return value <= sum;
    }

    private IEnumerable<Amount> GetAmounts()
    {
      // Enumerated anew from the live dictionary each time, casting numerator and denominator to
      // long.
      return _sums.Select(e => new Amount { Unit = e.Key, Numerator = (long) e.Value.Numerator, Denominator = (long) e.Value.Denominator });
    }

  }

}
