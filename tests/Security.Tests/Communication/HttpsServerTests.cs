using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

using Communication.Interfaces.HTTP;
using Communication.Server.HTTP;
using Communication.Server.HTTP.Data;

using Xunit;

namespace Security.Tests.Communication
{
    public class HttpsServerTests
    {
        private class HelloHandler : global::Communication.Interfaces.IHttpHandler
        {
            public bool IsReusable => true;

            public void ProcessRequest(HttpContextBase context) => context.Response.Write(context.Request.Url.Scheme + " " + ((IHttpContextSecurity)context).SecurityContext);
        }

        /// <summary>
        /// Requires a client certificate and accepts it with its subject as security context.
        /// </summary>
        private class ClientCertificateServer : HttpServer
        {
            public ClientCertificateServer() { RequireClientCertificate = true; }

            protected override CertificateValidationResult OnValidateClientCertificate(CertificateValidationParameters p)
                => new CertificateValidationResult { Accepted = true, SecurityContext = p.Certificate.Subject };
        }

        /// <summary>A self-signed test certificate for CN=127.0.0.1 (PKCS#12, password "x").</summary>
        internal static X509Certificate2 Certificate() => new X509Certificate2(Convert.FromBase64String(""
            + "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSI"
            + "b3DQEMAQMwDgQI0VvmLzrvJ5wCAggAgIIDaJ+yKnunIXUm5GxnOGqB4xZwUrvXLHU2sFce3w4u0gSH86eDPERCXhO2hsWg6DOkRIB1KGp/Dmxy"
            + "KFAsfZrzzTOqYnVU+FAg7P+v2DK7+FX3irF5dCwdkClJqMmRlQ/oX7ZvgMDUPX+5nuw70f98SFBmgjXrw/bgt2wKW3ScAYqDZrXH5MawJExTV8"
            + "nmJTV80/j827kGAxygeAIwWYgGf3LgJKGBUHmgFuyCA42v4gLR+FKXhlWxd6zlYY10a1q0vVIWYN1+hvE06H4txAlQGlSlf9vUx2S9/4WBPCHa"
            + "e8QKKc4goNCYMM15G6+gWZ2E0yZGziXKRyRDeAxfHWr/JBi0ktcwNFoWQ9u6HUiDAyLw8VrahCP0YLXtUW4pzBJjf8qaWunJf9y0xW1obFccaQ"
            + "sgJ3JT+Zr+P+s29efrSPiNc+Zm1AYC+6SKIr+uIVlA3xaS/wu+WcrWfLqhTZBBDJAlRiwbnWj/uapZyr0e9EqxO63xj/7ZQ9WFbWlmtc4dO/Dz"
            + "lFy46C/0MGslVPBpSuCEFHOqDLiyCFSrhjtLRZVkMgQfEbp7vEj03+zPXGigoUSGK5dJ98+PxKlDxIEBtNcPg96YWxaQehwKHmbFoZ4qlr/7EZ"
            + "ijaDpl0H5nBb9yE+w5Gbf/w6x4lDGqF1ZQvhro3vDDMaGvuwL1zUIXVbdMIYDY8hiBzIHQK3swnKPoduhPrzxdcOVM2DEm8jYHEk/lt9ZL1Y0W"
            + "aoJjuVBigl59PaXkhzCzWasGTXGAHOuywgmFKzjieXiR01ZFFzZGYvPSEQzGbCc6MA1Rj/XrFGmyRSdUzxZY1NUumH3gqUJxdpyc/nvR7K2X+9"
            + "HDmv6PYvFYY/ahlpKe+x6J9qU6/6HYUhW7Y2guUSH8/LU361/ZOVsU8cRDaYHVvV8LUxBS1H9kZ903+g6kxcAfi3fRPeaJ697tOFZB0nroYdAL"
            + "Bf0ZofAWMD9GmNH3MwGAEM1ecD+RrEXkvijSkRrb+kJr+c3oW5ELNfD+9Dl/WEusj+xwOJxs385kJhcu7qcf3gAPCMFTM7KqesXK5zh2t3FSOe"
            + "rnZLFLpcsR715Gg27rEZj44PkFhYIW6ErcoIDGf01J6aAiyfqZ63fSj1R/HoQYBA6ROl9E38B4X1fGocdR3lpDOxdK8Ku7T0liMIIFQQYJKoZI"
            + "hvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECPLC/fiK6AJ3AgIIAASCBMi5/80eQA"
            + "pMr/OhIpBwBR/jQ1UoiUgohbB0wN1pUcgFj4gCybl+nYM9LT4TKG89yqMpqU3SOneBeKvKPW7F4ukUOr6kYf3/TeeejOyOSPHII6YUKj9Gyeyc"
            + "QqDAvoa+EFL1MTg9bfE2ifgURi9EcywW6MUTYM/VSQc1hAC7lNPg4K6LqRDEjVpN6JCpT5dlivDsy4cPnfgbl5f10IGCDsL24TE44T5G19IO84"
            + "EMwLXUaCiOtshUrew8dbmeZlmnCDknkphxhLlnCX3EzypL13OLRrbGI6fx0M4TIhVnUS3w4OTshgNuNcDyLuPzYp1BxB+c1K1TrqC26L4uAm5u"
            + "mr+4r3wLpTZeG13Yk+rWn8XzrtuO039ZYu+i6CG10cQeopPDOz8I9q9HICO6JPKZ381a5AVbbEA46e/R8Fa1b+r/fjlA/hzfOpdp43zi0q1/6K"
            + "ANRVKSG6d9wneC7/Jpi+bI5qHdX9g8kqeEok1EWsXckZkqK7FiVjPDVEgE+DXrzSCd53QAHFj9SfjTj/7IONNqRC2BroHRXnIZo7h8UL1nLomP"
            + "+3XvEYWThlWaeWDO0xZx0RLRG8NKW2juAQ2fZtZy4eJbaGQRdjNL950ziop+SxIzdpdCFx53fq2nxmIizoTWaVQpi9FkqoF/GRYvbh/KSL2xV5"
            + "3EgQRnskit7imUWOrHOQZNlLfgFGqAyMeWOSPDfvtCoxyhV4PM4oLydqp3UQHHRRn/eiPSJVGBQbx2A8QvrxIp+dY3a05W1P6LySnpQPKmrAj3"
            + "hYpVTFFxwjHY4uunt+GT8W3n90PAObKRDZIJnjq++/27AWAik+YkbSp//gkiJD8hLHML6WhrhyzqzL12rq1VzLIQzd5z6BYhSYTz2tFPI7GIrY"
            + "gIa4hhaCZCVrzUnMYXlyjEwR7NOTjIt2Hnz0EAcIlRhv5sa/L4aV0NAG5BcMCYnABXf8m3WDF3HYLZVymNBZ2+ksrPj58GG/BJoj8lGHCK3CUr"
            + "RqoPERbu1XEK2MS2dazT0n88W+cgN8vaCsUOka17RgnPGMxoOMRZwLrBV+B+hsJM0vh8uSyKVPtHtK9bSOa4gS2YKth+NzXiphOb/jUcTeerFI"
            + "ycj29owu1rNqagH9aEzFRxGaVSv06LdooWArjg+a+dg1EVP+017cLp2XeOVRMU998K8oAirpQFqn51vihw/p4blKC/xCQ1vDKcSqN4xxblbtYg"
            + "jxP7yEKhxcX1C+IUWkd42Oybl6Q0FV7BMg44jgtNyQ/8zQc6chn4pt/AbmiHSBKc1BxdjfA5Ueu4vGFNSHPXcB+9+z5vAQ0L0GS+HuS5Zj8Hsn"
            + "g8J2r2LB/KWDC3MmiRlScFRb1/eRTTdeIH2A6hsZSNSxmi09NtLe/dzRphplDaAKZUZjpeaU9L+7ewnySXhNpnyz8XLmT6hx7LIEw31YMxXPQV"
            + "cYITTetdyYkH1+f3a7BgM8jjhegqfdj32Mq0NVIHYoqbxjLg7Y8V9JPxFBIxxpVyS44nCjppyJDVhTrWFlUBNrIvAKQiR1Ql2n6GbdOW1YtCua"
            + "0liArferfjuf1BuX6mKFo1OB0C60DVBw0aogGZqctgkiRDCup/+FV8C/MKmmhiO8wFR+HoOuSVz5ROwfCPsAYxJTAjBgkqhkiG9w0BCRUxFgQU"
            + "LYn+260qMDnaqx8ERm9v0YfDLSEwMTAhMAkGBSsOAwIaBQAEFKa1LXoO6/OVgXXzPCvAo3dRmpCBBAhiEgEC8eK7cAICCAA="), "x");

        [Fact]
        public void ServerCertificateWrapsTheConnectionInTlsAndTheClientCertificateIsChecked()
        {
            var certificate = Certificate();

            using (var server = new ClientCertificateServer { Address = IPAddress.Loopback, Port = 0, ServerCertificate = certificate })
            {
                server.Start();
                server.AddHandlerMapping("/", new HelloHandler());
                Assert.StartsWith("https://", server.Location);

                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 10000;
                    client.Connect(IPAddress.Loopback, server.Port);
                    using (var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
                    {
                        ssl.AuthenticateAsClient("127.0.0.1", new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
                        var bytes = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
                        ssl.Write(bytes, 0, bytes.Length);
                        var text = new StreamReader(ssl).ReadToEnd();
                        Assert.StartsWith("HTTP/1.1 200 ", text);
                        Assert.EndsWith("\r\n\r\nhttps CN=127.0.0.1", text);
                    }
                }
            }
        }
    }
}
