using System;
using System.IO;
using MIF.Data;
using MIF.Exceptions;
using MIF.Reader;
using MIF.Writers;

namespace MIF.Serialization;

/// <summary>
/// Frame codec of the named-pipe provider. A frame is a 4-byte little-endian payload length, then
/// the payload: a tag naming the message (status, query or result) and the message itself.
/// </summary>
public class MISerializer
{
    /// <summary>
    /// Size of the length that starts each frame.
    /// </summary>
    public const int FrameHeaderLength = 4;

    private enum FrameTag
    {
        Status = 1,
        Query = 2,
        Result = 3
    }

    /// <summary>
    /// True once the stream holds the whole frame its first four bytes announce. The stream
    /// position is kept.
    /// </summary>
    public bool IsFrameComplete(MemoryStream input)
    {
        if (input.Length < FrameHeaderLength)
        {
            return false;
        }

        return input.Length - FrameHeaderLength >= ReadFrameLength(input);
    }

    /// <summary>
    /// Reads the frame at the start of the stream and leaves the position after it.
    /// </summary>
    public object DeserializeFrame(MemoryStream input)
    {
        if (!IsFrameComplete(input))
        {
            throw new MIFrameSerializationException(
                $"E4096-41: MI frame was incomplete ({input.Length} byte(s)).");
        }

        int length = ReadFrameLength(input);
        object message;

        input.Position = FrameHeaderLength;

        try
        {
            using (var reader = new MIReader(input, true))
            {
                var tag = (FrameTag)reader.ReadTag();

                switch (tag)
                {
                    case FrameTag.Status:
                        message = ReadStatus(reader);
                        break;

                    case FrameTag.Query:
                        message = ReadQuery(reader);
                        break;

                    case FrameTag.Result:
                        message = MIResultReader.ReadResult(reader);
                        break;

                    default:
                        throw new MIFrameSerializationException($"E4096-42: MI frame tag [{(int)tag}] was not supported.");
                }
            }
        }
        catch (MIFrameSerializationException)
        {
            throw;
        }
        catch (Exception error)
        {
            throw new MIFrameSerializationException(
                $"E4096-43: MI frame of {length} byte(s) was not read [{error.GetType().Name}]: {error.Message}", error);
        }

        // A message shorter than its frame means the two sides disagree on the layout.
        if (input.Position != FrameHeaderLength + length)
        {
            throw new MIFrameSerializationException(
                $"E4096-44: MI frame of {length} byte(s) held a message of {input.Position - FrameHeaderLength} byte(s).");
        }

        return message;
    }

    /// <summary>
    /// Appends one frame to the end of the stream. When the message cannot be written, the
    /// partial frame is cut off again and the stream is left as it was.
    /// </summary>
    public void SerializeFrame(object message, MemoryStream output)
    {
        long start = output.Length;

        output.Position = start;

        try
        {
            using (var writer = new MIWriter(output, true))
            {
                // The length is patched in once the message has been written.
                writer.Write(0);

                switch (message)
                {
                    case MIStatus status:
                        writer.WriteTag((int)FrameTag.Status);
                        WriteStatus(writer, status);
                        break;

                    case MIQuery query:
                        writer.WriteTag((int)FrameTag.Query);
                        WriteQuery(writer, query);
                        break;

                    case MIResult result:
                        writer.WriteTag((int)FrameTag.Result);
                        MIResultWriter.WriteResult(writer, result);
                        break;

                    default:
                        throw new MIFrameSerializationException($"E4096-45: MI message [{message}] was not supported.");
                }

                writer.Flush();

                long end = output.Position;

                output.Position = start;
                writer.Write((int)(end - start - FrameHeaderLength));
                writer.Flush();
                output.Position = end;
            }
        }
        catch (Exception error)
        {
            output.SetLength(start);

            if (error is MIFrameSerializationException)
            {
                throw;
            }

            throw new MIFrameSerializationException(
                $"E4096-46: MI message [{message}] was not written [{error.GetType().Name}]: {error.Message}", error);
        }
    }

    private static int ReadFrameLength(MemoryStream input)
    {
        long position = input.Position;
        var header = new byte[FrameHeaderLength];

        input.Position = 0;
        input.Read(header, 0, FrameHeaderLength);
        input.Position = position;

        int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;

        if (length < 0)
        {
            throw new MIFrameSerializationException($"E4096-47: MI frame length [{length}] was not accepted.");
        }

        return length;
    }

    private static void WriteStatus(MIWriter writer, MIStatus status)
    {
        var bitmap = new MIBitmap
        {
            [0] = status.ProgramName != null,
            [1] = status.ProgramVersion != null,
            [2] = status.ProgramPackage != null
        };

        writer.WriteBitmap(bitmap);
        writer.WriteFlags(status.Flags);
        writer.Write(status.ProcessID);
        writer.Write(status.StartTime.ToBinary());

        if (status.ProgramName != null) writer.Write(status.ProgramName);
        if (status.ProgramVersion != null) writer.Write(status.ProgramVersion);
        if (status.ProgramPackage != null) writer.Write(status.ProgramPackage);
    }

    private static MIStatus ReadStatus(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();
        var status = new MIStatus();

        status.Flags = reader.ReadFlags<MIStatusFlags>();
        status.ProcessID = reader.ReadInt32();
        status.StartTime = DateTime.FromBinary(reader.ReadInt64());
        status.ProgramName = bitmap[0] ? reader.ReadString() : null;
        status.ProgramVersion = bitmap[1] ? reader.ReadString() : null;
        status.ProgramPackage = bitmap[2] ? reader.ReadString() : null;

        return status;
    }

    /// <summary>
    /// Path segments travel by name only.
    /// </summary>
    private static void WriteQuery(MIWriter writer, MIQuery query)
    {
        var bitmap = new MIBitmap
        {
            [0] = query.Path != null,
            [1] = query.Filter != null
        };

        writer.WriteBitmap(bitmap);
        writer.Write(query.Fetch);
        writer.Write(query.Offset);

        if (query.Path != null)
        {
            writer.WriteList(query.Path, (w, segment) =>
            {
                w.WriteBitmap(new MIBitmap { [0] = segment.Name != null });

                if (segment.Name != null) w.Write(segment.Name);
            });
        }

        if (query.Filter != null) writer.Write(query.Filter);
    }

    private static MIQuery ReadQuery(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();
        var query = new MIQuery();

        query.Fetch = reader.ReadInt32();
        query.Offset = reader.ReadInt32();
        query.Path = bitmap[0]
            ? reader.ReadList(r => new MISegment(r.ReadBitmap()[0] ? r.ReadString() : null))
            : null;
        query.Filter = bitmap[1] ? reader.ReadString() : null;

        return query;
    }
}
