namespace MIBEVIA.Data
{
    /// <summary>
    /// A value of one unit as the fraction Numerator/Denominator.
    /// </summary>
    public class Amount
    {
        public string Unit;             // The unit of value (currency or voucher kind)
        public long Numerator;
        public long Denominator = 1;

        public override string ToString() => "AMOUNT(" + Unit + " " + Numerator + "/" + Denominator + ")";
    }
}
