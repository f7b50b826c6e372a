/*
 * Describes one management query: the segment path to follow, paging values Fetch and Offset, and
 * a filter string. WithSegment appends a segment and returns the same object, so calls can be
 * chained.
 */
using System.Collections.Generic;
using System.Linq;
using MIF.Abstract;
using MIF.Data;

namespace MIF;

public class MIQuery : MIPDU
{
    public List<MISegment> Path;

    public int Fetch;

    public int Offset;
    // query filter string
    public string Filter;

    public MIQuery()
    { }

    public MIQuery(params string[] names)
    {
        Path = names.Select(e => new MISegment(e)).ToList();
    }

    public MIQuery(IEnumerable<MISegment> path)
    {
        Path = path?.ToList();
    }

    public MIQuery WithSegment(string name)
    {
        Path ??= new List<MISegment>();

        Path.Add(new MISegment(name));

        return this;
    }
}
