using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Communication.Client.SMTP;
using Serialization.MIME;

using Xunit;

namespace Security.Tests.Communication
{
    public class SmtpClientTests
    {
        /// <summary>
        /// A loopback SMTP server that takes one message and records the dialogue.
        /// </summary>
        private static async Task<List<string>> Serve(TcpListener listener, string reject = null)
        {
            var lines = new List<string>();
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 test ready");
                string line;
                var data = false;
                var auth = false;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                    if (data) { if (line == ".") { data = false; writer.WriteLine("250 queued"); } continue; }
                    if (auth) { auth = false; writer.WriteLine(line == "dQB1AHA=" ? "235 accepted" : "535 refused"); continue; }
                    if (line.StartsWith("EHLO")) { writer.WriteLine("250-test"); writer.WriteLine("250 AUTH PLAIN"); }
                    else if (line == "AUTH PLAIN") { auth = true; writer.WriteLine("334 "); }
                    else if (line == "DATA") { data = true; writer.WriteLine("354 go"); }
                    else if (reject != null && line.StartsWith(reject)) writer.WriteLine("550 no such user");
                    else if (line == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
            }
            return lines;
        }

        [Fact]
        public void MessageIsSubmittedAfterPlainAuthenticationWithDotsEscaped()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var server = Serve(listener);
                using (var smtp = new SmtpClient { HostName = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, AllowUnsecure = true, UserName = "u", Password = "p" })
                {
                    smtp.Connect();
                    Assert.Contains("AUTH-PLAIN", smtp.Capabilities);

                    var content = new MemoryStream(Encoding.ASCII.GetBytes("Subject: x\r\n\r\n.hidden\r\nend\r\n"));
                    smtp.Submit(content, new SmtpMessageParameters
                    {
                        Sender = new MimeMailAddress { Address = "a@test" },
                        Recipients = new[] { new MimeMailAddress { Address = "b@test" } },
                    });
                }
                Assert.True(server.Wait(15000));
                Assert.Equal(new[] { "EHLO localhost", "AUTH PLAIN", "dQB1AHA=", "MAIL FROM: <a@test>", "RCPT TO: <b@test>", "DATA", "Subject: x", "", "..hidden", "end", ".", "QUIT" }, server.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RejectedRecipientFailsTheSubmission()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var server = Serve(listener, reject: "RCPT");
                using (var smtp = new SmtpClient { HostName = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, AllowUnsecure = true })
                {
                    smtp.Connect();
                    var parameters = new SmtpMessageParameters
                    {
                        Sender = new MimeMailAddress { Address = "a@test" },
                        Recipients = new[] { new MimeMailAddress { Address = "nobody@test" } },
                    };
                    var error = Assert.Throws<SmtpClientServerStatusException>(() => smtp.Submit(new MemoryStream(Encoding.ASCII.GetBytes("Subject: x\r\n\r\nbody\r\n")), parameters));
                    Assert.Equal(550, error.Status);
                }
                Assert.True(server.Wait(15000));
                Assert.DoesNotContain("DATA", server.Result);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
