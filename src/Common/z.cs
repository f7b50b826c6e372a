namespace Common
{
    /// <summary>A pair of values, written out as one object in debug output.</summary>
    public class z<TA, TB>
    {
        public readonly TA A;
        public readonly TB B;

        public z(TA a, TB b)
        {
            A = a;
            B = b;
        }

        public override string ToString() => "(" + A + ", " + B + ")";
    }
}
