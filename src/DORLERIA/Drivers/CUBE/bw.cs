namespace DORLERIA.Drivers.CUBE
{
    /// <summary>
    /// Two values side by side (e.g. the given and the reported location), for a log entry.
    /// </summary>
    internal sealed class bw<T1, T2>
    {
        public T1 First { get; }

        public T2 Second { get; }

        public bw(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public override string ToString() => "(" + First + ", " + Second + ")";
    }
}
