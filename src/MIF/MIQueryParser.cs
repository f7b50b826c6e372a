/*
 * Turns slash-separated text into a query path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIF.Data;

namespace MIF;

public class MIQueryParser
{
    public MIQuery Parse(string text)
    {
        var q = new MIQuery();

        var path = ParsePath(text);

        q.Path = path.ToList();

        return q;
    }

    /// <summary>
    /// Blank text gives no segments; "a/b" gives two, and "/a" gives an empty first segment
    /// followed by "a".
    /// </summary>
    public IEnumerable<MISegment> ParsePath(string text)
    {
        return !string.IsNullOrWhiteSpace(text)
               ? text.Split('/').Select(p => new MISegment(p))
               : Array.Empty<MISegment>();
    }
}
