/*
 * Stream helpers for writing whole arrays, hashing, copying a bounded section synchronously or
 * asynchronously, and buffering a stream into memory or a byte array.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Common;

public static class StreamExtensions
{
  public static void Write(this Stream stream, byte[] data)
    {
      stream.Write(data, 0, data.Length);
    }
  public static Stream ToSeekableStream(this Stream s)
    {
      // A non-seekable source is read to its end into memory and rewound, so the caller gets a new
      // stream at position 0. A seekable stream is returned as it is, at its current position.
      if (!s.CanSeek)
        {
          var ms = new MemoryStream();
          s.CopyTo(ms);
          ms.Position = 0;
          return ms;
        }
      return s;
    }
  public static byte[] ToSHA256(this Stream s)
    {
      return System.Security.Cryptography.SHA256.Create().ComputeHash(s);
    }
  public static bool CopySection(this Stream s, Stream t, long limit)
    {
      var success = true;
      if (limit < 0)
        {
          throw new ArgumentException("E4246-02: section length must be zero or positive.");
        }
      // The buffer holds at most 16 KiB, or less when the limit is smaller. A limit of 0 gives an
      // empty buffer, skips the loop and returns true.
      var buffer = new byte[Math.Min(limit, 16 * 1024)];
      while (0 < limit)
        {
          var count = (int)Math.Min(limit, buffer.Length);
          count = s.Read(buffer, 0, count);
          // A zero-byte read means the source ended before limit bytes were copied. Bytes already
          // written stay in t, and false is returned.
          if (count == 0)
            {
              success = false;
              break;
            }
          t.Write(buffer, 0, count);
          limit -= count;
        }
      return success;
    }
  public static async Task<bool> CopySectionAsync(this Stream s, Stream t, long limit)
    {
      var result = true;
      if (limit < 0)
        {
          throw new ArgumentException("E4246-02: section length must be zero or positive.");
        }
      var buffer = new byte[Math.Min(limit, 16 * 1024)];
      while (0 < limit)
        {
          var count = (int)Math.Min(limit, buffer.Length);
          count = await s.ReadAsync(buffer, 0, count);
          if (count == 0)
            {
              result = false;
              break;
            }
          await t.WriteAsync(buffer, 0, count);
          limit -= count;
        }
      return result;
    }
  public static byte[] ReadArray(this Stream s)
    {
      byte[] result;
      // MemoryStream.ToArray returns the whole contents whatever the Position is, while CopyTo
      // reads only from the current position onward.
      if (s is MemoryStream ms)
        {
          result = ms.ToArray();
        }
      else
        {
          using (var m = new MemoryStream())
            {
              s.CopyTo(m);
              result = m.ToArray();
            }
        }
      return result;
    }
}
