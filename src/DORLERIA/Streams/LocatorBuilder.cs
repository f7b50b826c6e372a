using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Segments;
using System;

namespace DORLERIA.Streams
{
  /// <summary>
  /// Builder for stream locators.
  /// </summary>
  public class LocatorBuilder
  {
    /// <summary>
    /// Built on first access of Result, after which the segment map is frozen and later With calls
    /// cannot change the result.
    /// </summary>
    private readonly Lazy<IStreamLocator> _result;

    /// <summary>
    /// Content key or null.
    /// </summary>
    public byte[] ContentKey { get; private set; }

    /// <summary>
    /// Content length or null.
    /// </summary>
    public long? ContentLength { get; private set; }

    /// <summary>
    /// Repository locator (optional).
    /// </summary>
    public IRepositoryLocator Repository { get; private set; }

    /// <summary>
    /// Result of build operation. Frozen locator.
    /// </summary>
    public IStreamLocator Result => _result.Value;

    /// <summary>
    /// The segment map.
    /// </summary>
    public StreamSegmentMap Segments { get; }

    /// <summary>
    /// Initializers.
    /// </summary>
    public LocatorBuilder()
    {
      _result = new Lazy<IStreamLocator>(ValidateResult);
      Segments = new StreamSegmentMap();
    }

    protected void Check(bool condition, string message = null)
    {
      if (!condition)
      {
        throw new ApplicationException(message ?? "M4258-01: locator builder error.");
      }
    }

    private IStreamLocator ValidateResult()
    {
      Segments.Freeze();
      // A null ContentKey or ContentLength is passed through unchanged to CreateLocator.
      return StreamLocator4252.CreateLocator(Repository, Segments, ContentKey, ContentLength);
    }

    /// <summary>
    /// Assign the associated content key.
    /// </summary>
    public LocatorBuilder WithContentKey(byte[] contentkey)
    {
      // The key is interned through StreamKeyManager, so equal keys can share one instance.
      ContentKey = StreamKeyManager.Intern(contentkey);
      return this;
    }

    /// <summary>
    /// Assign the associated content length.
    /// </summary>
    public LocatorBuilder WithContentLength(long? contentlength = null)
    {
      ContentLength = contentlength;
      return this;
    }

    /// <summary>
    /// Assign the repository bind point.
    /// </summary>
    public LocatorBuilder WithRepository(IRepositoryLocator repository)
    {
      Repository = repository;
      return this;
    }

    /// <summary>
    /// Add a segment to the result locator. This implies the 
    /// segment is placed at stream offset zero (0).
    /// </summary>
    public LocatorBuilder WithSegment(StreamSegment segment) => WithSegment(0, segment);

    /// <summary>
    /// Write the portion of the argument segment at the stream offset of the result locator.
    /// </summary>
    public LocatorBuilder WithSegment(long offset, StreamSegment segment)
    {
      // Maps the whole segment starting at its byte 0. For example, offset 100 with a segment
      // length of 50 covers stream bytes 100 to 149.
      Segments.Write(offset, segment.StreamLength, 0, segment, 0);
      return this;
    }

    /// <summary>
    /// Write the portion of the argument segment at the stream offset of the result locator.
    /// </summary>
    public LocatorBuilder WithSegment(long offset, long length, StreamSegment segment)
    {
      // Only the first length bytes of the segment are used, not an arbitrary slice of it.
      Segments.Write(offset, length, 0, segment, 0);
      return this;
    }

    /// <summary>
    /// Add the content of the segment map to the result locator.
    /// </summary>
    public LocatorBuilder WithSegmentMap(StreamSegmentMap map)
    {
      Segments.Copy(map);
      return this;
    }
  }
}
