using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;

namespace Communication.Client.SMTP.Implementation;

/// <summary>
/// Reads the server's replies (one or more "ddd-text" lines ending with "ddd text") and writes
/// commands and data, one write at a time; every step runs as an event on the state machine.
/// A reply is read only when one is expected, so nothing is pending on the stream when it
/// switches to TLS.
/// </summary>
public abstract class SmtpClient03IO : SmtpClient02Connect
{
    private readonly HashSet<string> _capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<byte[]> _output = new Queue<byte[]>();
    private readonly List<string> _reply = new List<string>();
    private readonly List<byte> _line = new List<byte>();
    private readonly byte[] _readbuffer = new byte[4096];
    private bool _reading;
    private bool _writing;
    private bool _replyexpected;

    /// <summary>
    /// The extensions of the last EHLO reply; AUTH mechanisms appear as "AUTH-&lt;name&gt;".
    /// </summary>
    public override ICollection<string> Capabilities => _capabilities;

    /// <summary>
    /// The lines of the last complete reply.
    /// </summary>
    protected string ResponseText { get; private set; }

    protected SmtpClient03IO()
    {
        AddHandler<WriteEvent>(ProcessWrite);
        AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
        AddHandler<ReadCompleteEvent>(ProcessReadComplete);
    }

    //########################################################################

    #region CODE

    /// <summary>
    /// Starts reading the next reply.
    /// </summary>
    protected void ReadBegin()
    {
        _replyexpected = true;
        QueueEvent(new ReceiveEvent());
    }

    /// <summary>
    /// Sends a command line and reads its reply.
    /// </summary>
    protected void SendCommand(string command)
    {
        if (ShowIO) Status("M2209-21: SMTP ====> " + (command.StartsWith("AUTH") || State is Authentication ? "(credentials)" : command));
        _output.Enqueue(Encoding.UTF8.GetBytes(command + "\r\n"));
        QueueEvent(new WriteEvent());
        ReadBegin();
    }

    /// <summary>
    /// Sends message bytes (no reply follows).
    /// </summary>
    protected void SendData(byte[] buffer, int offset, int count)
    {
        var data = new byte[count];
        Buffer.BlockCopy(buffer, offset, data, 0, count);
        _output.Enqueue(data);
        QueueEvent(new WriteEvent());
    }

    protected override void ProcessReceive(ReceiveEvent e)
    {
        if (_reading || !_replyexpected || ActiveStream == null || State is Final) return;

        try
        {
            _reading = true;
            ActiveStream.BeginRead(_readbuffer, 0, _readbuffer.Length, ar => QueueEvent(new ReadCompleteEvent(ar)), null);
        }
        catch (Exception x)
        {
            _reading = false;
            TriggerError(x);
        }
    }

    private void ProcessReadComplete(ReadCompleteEvent e)
    {
        int count;
        _reading = false;

        try
        {
            count = ActiveStream.EndRead(e.AR);
        }
        catch (Exception x)
        {
            if (!(State is Final)) TriggerError(x);
            return;
        }

        if (count <= 0)
        {
            QueueEvent(new ConnectionClosedEvent());
            return;
        }

        try
        {
            for (int i = 0; i < count; ++i)
            {
                var b = _readbuffer[i];
                if (b == '\n')
                {
                    ProcessReplyLine(Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r'));
                    _line.Clear();
                }
                else
                {
                    _line.Add(b);
                }
            }
        }
        catch (Exception x)
        {
            TriggerError(x);
            return;
        }

        // A reply split over several reads: read on.
        if (_replyexpected) QueueEvent(new ReceiveEvent());
    }

    private void ProcessReplyLine(string line)
    {
        if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out var status))
            throw new SmtpClientException("E2209-22: SMTP reply line " + line.Quote() + " was not accepted.");

        _reply.Add(line);
        if (3 < line.Length && line[3] == '-') return;

        // The last line of the reply.
        if (ShowIO) Status("M2209-23: SMTP <==== " + string.Join(" | ", _reply));
        ResponseText = string.Join("\n", _reply);
        if (State is InquiryCapabilities && status == 250) ReadCapabilities(_reply);
        _reply.Clear();
        _replyexpected = false;
        QueueEvent(new ResponseReceivedEvent(status, line.Length > 4 ? line.Substring(4) : string.Empty));
    }

    private void ReadCapabilities(IEnumerable<string> lines)
    {
        // The first line greets; each further line names one extension and its parameters.
        foreach (var line in lines.Skip(1))
        {
            var words = line.Substring(Math.Min(4, line.Length)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            _capabilities.Add(words[0]);
            if (string.Equals(words[0], "AUTH", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var mechanism in words.Skip(1)) _capabilities.Add("AUTH-" + mechanism);
            }
        }
    }

    protected override void ProcessWrite(WriteEvent e)
    {
        if (_writing || _output.Count == 0 || ActiveStream == null) return;

        try
        {
            var data = _output.Dequeue();
            _writing = true;
            ActiveStream.BeginWrite(data, 0, data.Length, ar => QueueEvent(new WriteCompleteEvent(ar)), null);
        }
        catch (Exception x)
        {
            _writing = false;
            TriggerError(x);
        }
    }

    private void ProcessWriteComplete(WriteCompleteEvent e)
    {
        _writing = false;

        try
        {
            ActiveStream.EndWrite(e.AR);
        }
        catch (Exception x)
        {
            if (!(State is Final)) TriggerError(x);
            return;
        }

        if (0 < _output.Count) QueueEvent(new WriteEvent());
        else if (State is INotifyWriteCompletionRequested) QueueEvent(new SentEvent());
    }

    #endregion
    //########################################################################
}
