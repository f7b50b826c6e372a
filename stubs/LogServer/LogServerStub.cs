// Stands in for the program's outside log server (https://logup.bralera.com:42102), which can't be had here.
// It answers what Common.Logging.HttpLogMessageForwarder sends: GET <base>/setup, then POST <base>/submit with a
// batch of messages in the program's binary log format (x-application/r4285-03), and prints each message.
// Start: mono stubs/LogServer/bin/Debug/net48/LogServer.exe [http://127.0.0.1:42102/]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Common.Logging;

namespace Stubs.LogServer
{
    public class LogServerStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _output;
        private readonly Thread _thread;

        public LogServerStub(string prefix, TextWriter output)
        {
            _output = output;
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:42102/";
            using (new LogServerStub(prefix, Console.Out))
            {
                Console.WriteLine("log server stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/submit"))
                    {
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        body.Position = 0;
                        foreach (var m in new LogMessageBinarySerializer().DeserializeFromStream(body).ToList())
                        {
                            var text = string.Join(" | ", (m.Body ?? new ILogMessageContent[0]).Select(c => c.Content));
                            lock (_output)
                            {
                                _output.WriteLine($"{m.EventTime:O} {m.Application} {m.Severity} {m.Header}" + (text.Length > 0 ? " | " + text : ""));
                                _output.Flush();
                            }
                        }
                    }
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    lock (_output)
                    {
                        _output.WriteLine("E: " + ex.Message);
                    }
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
