/*
 * Copies a token location into read-only properties, either from an existing location or as a span
 * running from one token's start to another token's end.
 */
using System;

namespace Common.Tokenization.Locations
{
    class ImmutableTokenLocation : ITokenLocation
    {
        public string BaseURI
        {
            get;
            private set;
        }
        public int StartPosition
        {
            get;
            private set;
        }
        public int EndPosition
        {
            get;
            private set;
        }
        public int Line
        {
            get;
            private set;
        }
        public int Column
        {
            get;
            private set;
        }
        public ImmutableTokenLocation(ITokenLocation location)
        {
            BaseURI = location.BaseURI;
            Line = location.Line;
            Column = location.Column;
            StartPosition = location.StartPosition;
            EndPosition = location.EndPosition;
        }
        /// <summary>
        /// Both tokens need locations; URI, line, column and start come from start and only the end
        /// position from end, so swapping the arguments gives an end before the start.
        /// </summary>
        public ImmutableTokenLocation(Tokens.Token start, Tokens.Token end)
        {
            if (start.Location == null || end.Location == null)
            {
                throw new ArgumentException("E2252-09: location information required.");
            }
            BaseURI = start.Location.BaseURI;
            Line = start.Location.Line;
            Column = start.Location.Column;
            StartPosition = start.Location.StartPosition;
            EndPosition = end.Location.EndPosition;
        }
        public override string ToString()
        {
            return BaseURI + "(" + (Line + 1) + "," + (Column + 1) + ")";
        }
    }
}
