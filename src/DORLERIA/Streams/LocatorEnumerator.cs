using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
  /// <summary>
  /// Enumerates the entire enclosure of streams as defined by one or more locator sources.
  /// </summary>
  public class LocatorEnumerator
  {
    private readonly Queue<IStreamLocator> _locators;
    /// <summary>
    /// Maps each stream key to its info. It also serves as the lock that serializes queueing and
    /// population.
    /// </summary>
    private readonly Dictionary<StreamKey, RepositoryStreamInfo> _infos;

    protected IRepositoryLocator Repository { get; }

    protected List<IStreamLocator> Locators { get; }

    /// <summary>
    /// Return the enclosure of all data chunks.
    ///  - The GROUP of locators is handled a single ENTITY COLLECTION of chunk keys.
    /// This ensures that an key expanded at a higher level will not be expanded as part of the group
    /// </summary>
    public LocatorEnumerator()
    {
      _locators = new Queue<IStreamLocator>();
      _infos = new Dictionary<StreamKey, RepositoryStreamInfo>();
    }

    /// <summary>
    /// Assign an add the argument VALUE as a locator source.
    /// </summary>
    public LocatorEnumerator WithLocator(IStreamLocator locator)
    {
      lock (_infos)
      {
        _locators.Enqueue(locator);
      }
      return this;
    }

    /// <summary>
    /// Assign an add the argument VALUE as a locator source.
    /// </summary>
    public LocatorEnumerator WithLocators(IEnumerable<IStreamLocator> locators)
    {
      lock (_infos)
      {
        foreach (var locator in locators)
        {
          _locators.Enqueue(locator);
        }
      }
      return this;
    }

    /// <summary>
    /// Get the enclosed streams of the locator sources.
    /// </summary>
    public IEnumerable<RepositoryStreamInfo> GetRepositoryStreams()
    {
      List<RepositoryStreamInfo> result;

      // this call is serialized.
      lock (_infos)
      {
        Populate();
        // Population drains the queue, so a second call returns the same infos without counting
        // the same locators again.
        result = _infos.Values.ToList();
      }

      return result;
    }

    public static StreamKeyCollection ExpandLocators(StreamReplicationStatus[] streams)
    {
      var result = new StreamKeyCollection();
      // Keys are de-duplicated by byte content, since arrays otherwise compare by reference.
      result.StreamKeys = streams.SelectMany
      (
        s => ExpandLocator(s.Locator).Select(l => l.StreamKey)
      ).Distinct(new Common.ByteArrayComparer()).ToList();
      return result;
    }

    public static IEnumerable<RepositoryStreamInfo> ExpandLocator(IStreamLocator locator)
    {
      foreach (RepositoryStreamInfo sinfo in new LocatorEnumerator().WithLocator(locator).GetRepositoryStreams())
      {
        yield return sinfo;
      }
    }

    // Populate using the locator sources....
    private void Populate()
    {
      IStreamLocator locator;
      while (0 < _locators.Count)
      {
        locator = _locators.Dequeue();
        PopulateLocator(locator, 0);
      }
    }

    // Enumerate the stream containers originating in the argument locator.
    private void PopulateLocator(IStreamLocator locator, int nestinglevel)
    {
      foreach (RepositorySegment segment in locator.Segments.Segments.OfType<RepositorySegment>())
      {
        RepositoryStreamInfo info;
        // Keys are looked up by their interned StreamKey, while the info keeps the raw segment
        // key.
        StreamKey key = StreamKeyManager.LoadKey(segment.StreamKey); // Intern the key
        // Each key is expanded only once. Repeats only raise OccurenceCount, which also stops
        // endless recursion on shared nested locators.
        if (!_infos.TryGetValue(key, out info))
        {
          info = new RepositoryStreamInfo()
          {
            StreamKey = segment.StreamKey,
            Length = segment.StreamLength,
            NestingLevel = nestinglevel,
            OccurenceCount = 1, 
            Format = segment.Format,
          };
          // The info is added before nested data is expanded, so a nested reference back to this
          // key only counts an occurrence.
          _infos.Add(key, info);

          // Enumerate the locator data.
          if (segment.Format == SegmentFormat.LocatorData)
          {
            // LocatorData segments hold a serialized locator. It is read back and its segments are
            // listed one nesting level deeper.
            PopulateLocatorData(segment, nestinglevel);
          }
        }
        else
        {
          // At this point, we assume that the containers of TL chunk lists are NOT directly part of persisted locator graph.
          // Therefore... any change to the TL chunk list results in a replacement chunk list.
          info.OccurenceCount += 1;
        }
      }
    }

    // Enumerate the locator data format segment.
    private void PopulateLocatorData(RepositorySegment segment, int nestinglevel)
    {
      StreamSegmentMap result = new StreamSegmentMap();
      result.Write
      (
        0,
        segment.ContentLength,
        0,
        new ReformatSegment(segment, SegmentFormat.Content),
        0
      );

      IStreamLocator locator;
      using (DORLERIAStream s = new DORLERIAStream(result))
      {
        locator = new LocatorSerializer().Deserialize(s);
      }
      PopulateLocator(locator, nestinglevel + 1);
    }

    /// <summary>
    /// Unlike PopulateLocator, this does no de-duplication, so a shared key is listed once per
    /// occurrence. Nothing in this class calls it.
    /// </summary>
    private IEnumerable<RepositoryStreamInfo> EnumeratorRepositoryStreams(StreamSegmentMap segments, int nestinglevel = 0)
    {
      List<RepositoryStreamInfo> result = new List<RepositoryStreamInfo>();

      foreach (RepositorySegment segment in segments.Segments.OfType<RepositorySegment>())
      {
        result.Add(new RepositoryStreamInfo()
        {
          StreamKey = segment.StreamKey,
          Length = segment.StreamLength,
          NestingLevel = nestinglevel,
          Format = segment.Format,
        });

        // Enumerate the locator data.
        if (segment.Format == SegmentFormat.LocatorData)
        {
          result.AddRange(EnumerateLocatorData(segment, nestinglevel));
        }
      }
      return result;
    }

    private IEnumerable<RepositoryStreamInfo> EnumerateLocatorData(RepositorySegment segment, int nestinglevel = 0)
    {
      StreamSegmentMap result = new StreamSegmentMap();
      result.Write
      (
        0,
        segment.ContentLength,
        0,
        new ReformatSegment(segment, SegmentFormat.Content),
        0
      );

      IStreamLocator locator;
      using (DORLERIAStream s = new DORLERIAStream(result))
      {
        locator = new LocatorSerializer().Deserialize(s);
      }

      return EnumeratorRepositoryStreams(locator.Segments, nestinglevel + 1);
    }
  }
}
