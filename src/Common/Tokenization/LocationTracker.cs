/*
 * Tracks line and column while text is scanned, starting at the given line offset with Column and
 * StartPosition at 0.
 */
namespace Common.Tokenization
{
    public class LocationTracker : ITokenLocation
    {
        public string BaseURI { get; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public int StartPosition { get; set; }
        public int EndPosition { get; set; }

        public LocationTracker(string baseuri, int lineoffset = 0)
        {
            BaseURI = baseuri;
            Line = lineoffset;
        }

        public void IncrementLine(int count)
        {
            Line += count;
            Column = 0;
            // StartPosition advances by one whatever count is: IncrementLine(3) adds 3 to Line but
            // 1 to StartPosition.
            StartPosition += 1;
        }

        public void IncrementColumn(int p)
        {
            Column += p;
            StartPosition += p;
        }
    }
}
